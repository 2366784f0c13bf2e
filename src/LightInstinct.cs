/*
 * Lights and puts away a character's torch according to world light. Score is not overridden, so
 * the facet never makes this instinct active. All its work happens in Tick, which the facet runs
 * on every instinct.
 */
using UnityEngine;

public class LightInstinct : Instinct, IOctSavePostLoad
{
	public LightCharacterNeed lightNeed { get { return need as LightCharacterNeed; } }
	protected override string NeedName { get { return "Light"; } }

	public LightInstinct() {}
	public LightInstinct(OctSaveInitializer initializer) : base(initializer) {}

	/// <summary>
	/// Fetches the light need after loading when it is still unset.
	/// </summary>
	public void PostLoad()
	{
		if (need == null && instincts.character.needs != null)
			need = instincts.character.needs.GetNeed(NeedName);
	}

	bool CanDrawTorch()
	{
		// A torch is drawn only with empty hands, while idling or walking.
		if (instincts.character.inventory.drawnSlot != null)
			return false;
		if (instincts.character.carrying != null)
			return false;
		if (instincts.character.bodyVerbs.verb as IdleVerb != null)
			return true;
		if (instincts.character.bodyVerbs.verb as GotoVerb != null)
			return true;
		return false;
	}

	public override void Died()
	{
		base.Died();

		TorchStackedItem torch = instincts.character.inventory.GetEquipped("Torch") as TorchStackedItem;
		if(torch != null)
		{
			if(torch.lit)
				torch.PutOut();
		}
	}

	public override void Tick(float dt)
	{
		base.Tick(dt);

		// Nothing changes on a zero-length tick.
		if(dt > 0f)
		{
			TorchStackedItem torch = instincts.character.inventory.GetEquipped("Torch") as TorchStackedItem;
			// Resting or any world light puts the torch out; total darkness lights it.
			if(instincts.character.resting)
			{
				if(torch != null)
				{
					if(torch.lit)
						torch.PutOut();
				}
			}
			else if(lightNeed.worldLight <= 0f)
			{
				if(torch != null)
				{
					if(!torch.lit)
						torch.Light();
				}
			}
			else
			{
				if(torch != null)
				{
					if(torch.lit)
						torch.PutOut();
				}
			}

			// A lit torch is drawn when possible, and an unlit one is stowed.
			if(torch != null)
			{
				if(torch.lit)
				{
					if(!instincts.character.inventory.IsDrawn("Torch"))
					{
						if(CanDrawTorch())
							instincts.character.inventory.Draw("Torch");
					}
				}
				else
				{
					if(instincts.character.inventory.IsDrawn("Torch"))
						instincts.character.inventory.Stow("Torch");
				}
			}
		}
	}
}
