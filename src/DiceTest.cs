/*
 * Logs how skill affects rolls. For each skill from 0 to 10 it sums ten RollQuality results per
 * trial over 100000 trials and reports the min, median, mean and max of the sums.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
public class DiceTest : MonoBehaviour
{
    private static int rolls = 100000;

    /// <summary>
    /// Base of skill/2 plus a bonus of up to 7.5, scaled by r raised to (11 - skill), so the bonus
    /// is rarer at low skill; the total is clamped to 0–10. Skill 10 gives 5 + 7.5·r, capped at 10,
    /// and skill 0 gives 7.5·r^11.
    /// </summary>
    private float RollQuality(int skill)
    {
        return Mathf.Clamp(skill * 0.5f + Mathf.Pow(UnityEngine.Random.value, (float)(11 - skill)) * 7.5f, 0f, 10f);
    }

    private void Start()
    {
        List<float> list = new List<float>();
        for (int i = 0; i <= 10; i++)
        {
            list.Clear();
            float num = float.MaxValue;
            float num2 = float.MinValue;
            float num3 = 0f;
            for (int j = 0; j < DiceTest.rolls; j++)
            {
                float num4 = 0f;
                for (int k = 0; k < 10; k++)
                {
                    num4 += this.RollQuality(i);
                }
                list.Add(num4);
                num3 += num4;
                num = Mathf.Min(num4, num);
                num2 = Mathf.Max(num4, num2);
            }
            list.Sort((float sample1, float sample2) => sample2.CompareTo(sample1));

            // The list is sorted descending, so the middle index gives one of the two middle
            // samples as the median.
            float num5 = list[DiceTest.rolls / 2];
            float num6 = num3 / (float)DiceTest.rolls;
            Debug.Log(string.Concat(new object[]
            {
                "Skill:",
                i,
                " min:",
                num,
                " med:",
                num5,
                " avg:",
                num6,
                " max:",
                num2
            }));
        }
    }
}
