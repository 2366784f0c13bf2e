/*
 * Holds a character's instincts and runs the one with the highest score each tick. Instincts
 * register themselves through SetInstincts during construction. Tick then updates and scores all
 * of them, switches the active instinct and executes it.
 */
using System.Collections.Generic;
using UnityEngine;

public class InstinctCharacterFacet : CharacterFacet
{
	/// <summary>
	/// Returns the first instance in list order, or null.
	/// </summary>
	public T GetInstinctOfType<T>() where T : Instinct
	{
		foreach(var instinct in instincts)
		{
			var asT = instinct as T;
			if(asT != null)
				return asT;
		}

		return null;
	}

	public List<Instinct> instincts { get; private set; } = new List<Instinct>();
	public Instinct instinct { get; private set; }

	public void AddInstinct(Instinct instinct)
	{
		instincts.Add(instinct);
	}

	public void RemoveInstinct(Instinct instinct)
	{
		instincts.Remove(instinct);
	}
	
	public InstinctCharacterFacet(Character character) : base(character, Manager<CharacterManager>.Instance.instinctsFacetType)
	{
		foreach(var instinctType in character.type.instincts)
			instinctType.Create<Instinct>().SetInstincts(this);

		if(character.faction != null)
		{
			if(character.type.genus == CharacterType.Genus.Humanoid)
			{
				// Player-faction humanoids also get a ControlledInstinct, added after the type's
				// instincts.
				if(Manager<FactionManager>.Instance.IsPlayerFaction(character.faction))
				{
					new ControlledInstinct().SetInstincts(this);
				}
			}
		}
	}

	public InstinctCharacterFacet(OctSaveInitializer initializer)
		: base(initializer)
	{
	}

	public override void Destroyed()
	{
		if(instinct != null)
		{
			instinct.Deactivate();
			instinct = null;
		}

		// Goes backwards because each Destroy removes itself from the list.
		for(int i = instincts.Count - 1; i >= 0; --i)
			instincts[i].Destroy();

		base.Destroyed();
	}

	public override void NewDay()
	{
		base.NewDay();

		foreach(var instinct in instincts)
			instinct.NewDay();
	}

	public override void Tick(float dt)
	{
		base.Tick(dt);

		// On death the active instinct is deactivated once and each instinct gets Died; after that
		// nothing more runs.
		if(character.dead)
		{
			if(instinct != null)
			{
				instinct.Deactivate();
				instinct = null;

				foreach(var instinct2 in instincts)
					instinct2.Died();
			}
			return;
		}

		float score = 0f;
		Instinct newInstinct = null;
		foreach(var instinct3 in instincts)
		{
			instinct3.Tick(dt);

			var scored = instinct3.Score();
			// Only strictly positive scores win, and a tie keeps the earlier instinct: with scores
			// 2, 5, 5 the second wins, and with all 0 no instinct is active.
			if(scored > score)
			{
				score = scored;
				newInstinct = instinct3;
			}
		}

		if(newInstinct != instinct)
		{
			var prevInstinct = instinct;
			instinct = newInstinct;

			// The old instinct is deactivated before the new one activates.
			if(prevInstinct != null)
				prevInstinct.Deactivate();
			if(instinct != null)
				instinct.Activate();
		}

		if(instinct != null)
			instinct.Execute();
	}

	public override void TookDamage(Actor causer, float damage, ProjectileActor projectile)
	{
		foreach(var instinct in instincts)
			instinct.TookDamage(causer, damage);
	}

	public override void VisitProperties(IActorPropertyVisitor visitor)
	{
		base.VisitProperties(visitor);
		
		if(Manager<CharacterManager>.Instance.debugEnabled)
		{
			visitor.VisitSingleTextProperty("Instinct", instinct != null ? instinct.ToString() : "");
		}
		
		foreach(var instinct in instincts)
			instinct.VisitProperties(visitor);
	}
}
