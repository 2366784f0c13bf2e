/// <summary>
/// Static buff that multiplies a named stat and prints as a signed percentage, so 1.25 reads +25%
/// and 0.8 reads -20%; multipliers of 1 or less take the minus branch.
/// </summary>
public class StatMultiplierInstancedItemStaticBuff : InstancedItemStaticBuff
{
    public StatMultiplierInstancedItemStaticBuff(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }
    public string statName;
    public float multiplier;

    public override string ToString()
    {
		if (multiplier > 1)
			return "+" + (100f * multiplier - 100f).ToString("0.#", System.Globalization.NumberFormatInfo.InvariantInfo) + "% " + statName;
        return "-" + (100f - 100f * multiplier).ToString("0.#", System.Globalization.NumberFormatInfo.InvariantInfo) + "% " + statName;
    }
}
