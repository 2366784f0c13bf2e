/*
 * Adds a sleep quality fraction to bed types and shows it as a rounded percentage, so 0.8 is shown
 * as "80%".
 */
using UnityEngine;

public class BedPropType : TilePropType {
    public float sleepQuality;

    public BedPropType(OctDatGlobalInitializer initializer) : base(initializer) { }

    public override void VisitTypeProperties(PropTypePropertyVisitor visitor) {
        // Base properties are not visited, so this is the only property listed.
        visitor.Invoke("Sleep Quality", Mathf.RoundToInt(sleepQuality * 100f) + "%");
    }
}
