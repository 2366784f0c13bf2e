/*
 * MonsterMoment spawns a batch of monsters near home on its first Tick after any conversation is
 * gone, and adds them as participants. It ends once none is both living and either on the map or
 * portaling in. Discovery raises a toast and a notification and may auto-pause. Each later Tick
 * points the notification at the first living monster on the map. MonsterMomentType adds the
 * monster character type and a count cap.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

public class MonsterMoment : Moment
{
	public MonsterMomentType monsterType { get { return type as MonsterMomentType; } }
	public Notification notification { get; private set; }
	private ScriptableConversationInstance conversation;
	private bool spawned;

	public MonsterMoment(MomentType type, OctScriptContext context) : base(type, context)
	{

	}

	public MonsterMoment(OctSaveInitializer initializer) : base(initializer)
	{

	}

	protected override void Discovered()
	{
		base.Discovered();

		Manager<BreachManager>.Instance.IncrementMomentsSinceLast();
		Manager<ToastManager>.Instance.QueueToast("Monsters are attacking!", ToastStinger.Neutral);
		notification = new Notification("Monsters are attacking!");

		if(Manager<PropManager>.Instance.IsVisible("UI"))
		{
			Manager<TimeManager>.Instance.AutoPause();
		}
	}

	protected override void Ended()
	{
		if(notification != null)
		{
			notification.Destroy();
			notification = null;
		}

		base.Ended();
	}

	public override void Tick(float dt)
	{
		base.Tick(dt);

		if(discovered)
		{
			ManagerBehavior.Instance.InCombat();
		}

		if(!spawned)
		{
			if(conversation != null && !conversation.destroyed)
			{
				return;
			}

			MonsterMomentType monsterType = this.type as MonsterMomentType;
			// The count starts midway between home's present count and the member count. It is
			// then scaled by difficulty and a random 0.5 to 1 factor, rounded, and clamped to 1
			// through maxCount. Example: 4 present and 6 members give 5, and difficulty 1.2 with
			// factor 0.5 gives 3.
			int monsterCount = Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(Manager<KingdomManager>.Instance.playerKingdom.home.present.Count, Manager<KingdomManager>.Instance.playerKingdom.members.Count, 0.5f) * Manager<MomentManager>.Instance.difficulty * OctoberMath.DistributedRandom(0.5f, 1.0f, 2.0f)), 1, monsterType.maxCount);
			List<TilePos> usedPositions = new List<TilePos>();

			for(int i = 0; i < monsterCount; i++)
			{
				TilePos position = TilePos.Invalid;
				// Makes up to five tries for a spot not already taken; if all collide, this
				// monster is skipped.
				for(int j = 0; j < 5 && position == TilePos.Invalid; j++)
				{
					TilePos tryPosition = Manager<ZoneManager>.Instance.SpotNearHome(null, null, UnityEngine.Random.value <= 0.25f);
					if(!usedPositions.Contains(tryPosition))
					{
						position = tryPosition;
					}
				}
				
				if(position != TilePos.Invalid)
				{
					Character monster = Manager<CharacterManager>.Instance.GenerateCharacter(monsterType.monsterType);

					float rawValue = OctoberMath.DistributedRandom(0.0f, 1.0f, 2.0f);
					// Larger batches raise the cubic term. Example: raw 0.5 with 3 monsters gives
					// 0.25 + 0.5 + 0.0625 = 0.8125 times the type's loot value.
					float lootValue = (0.25f + ((rawValue + Mathf.Pow(rawValue, 3) * (monsterCount - 1) * 0.25f))) * monsterType.monsterType.lootValue;
					monster.SetLootValue(lootValue);

					usedPositions.Add(position);
						
					// Portal-in starts 3.75 to 11.25 in, and finishes a further 63.75 to 71.25
					// after that.
					float portalInStart = 7.5f * (0.5f + UnityEngine.Random.value);
					float portalInFinish = portalInStart + 60.0f * (1.0f + 0.125f * (0.5f + UnityEngine.Random.value));
					monster.PortalIn(position, portalInStart, portalInFinish, true);

					AddParticipant(monster);
				}
			}

			// Set even if no monster found a spot. The empty participant list then counts as all
			// dead, and the moment ends on this same tick.
			spawned = true;
		}

		if(!spawned)
		{
			return;
		}

		if(notification != null)
		{
			notification.SetActor(null);
		}

		bool allDead = true;
		foreach(Character character in participants)
		{
			// A monster still portaling in counts as alive even while off the map.
			if(!character.dead && (!character.offMap || character.portal != null))
			{
				if(notification != null && notification.actor == null && !character.offMap)
				{
					notification.SetActor(character);
				}
				allDead = false;
			}
		}

		if(allDead)
		{
			if(notification != null)
			{
				// The victory toast and celebration run only when the moment was discovered and so
				// has a notification.
				Manager<ToastManager>.Instance.QueueToast("Monsters defeated!", ToastStinger.Positive);
				Manager<FactionManager>.Instance.playerFaction.Celebrate();
			}

			End();
		}
	}
}

public class MonsterMomentType : MomentType
{
	public CharacterType monsterType;
	/// <summary>
	/// The default leaves the count effectively uncapped.
	/// </summary>
	public int maxCount = int.MaxValue;

	public MonsterMomentType(OctDatGlobalInitializer initializer) : base(initializer)
	{

	}
}
