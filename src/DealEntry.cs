/*
 * One line of a deal, made of a value, a price and a progress fraction that scales both. Deal
 * rates how favourable the line is relative to a prestige.
 */
using UnityEngine;

public struct DealEntry
{
    public IDealOn on;
    public int value;
    public int price;
    public float progress;
    public bool inProgress;

    public DealEntry(IDealOn on, int value, int price)
    {
        this.on = on;
        this.value = value;
        this.price = price;
        // An entry built without progress counts as complete and not in progress.
        this.progress = 1.0f;
        this.inProgress = false;
    }

    public DealEntry(IDealOn on, int value, int price, bool inProgress, float progress)
    {
        this.on = on;
        this.value = value;
        this.price = price;
        this.inProgress = inProgress;
        this.progress = progress;
    }

    public float FinalValue()
    {
        return value * progress;
    }

    public float FinalPrice()
    {
        return price * progress;
    }

    public float Deal(float prestige)
    {
        // The margin, times progress, times the value's share of prestige capped at 0.5. Value
        // 100, price 80 and prestige 400 give 0.2 × 0.25 = 0.05. A zero prestige makes the share
        // infinite, which the clamp caps at 0.5.
        float deal = (1.0f - price * 1f / value) * progress;
        float mult = Mathf.Clamp(value / prestige, 0.0f, 0.5f);
        return deal * mult;
    }
}
