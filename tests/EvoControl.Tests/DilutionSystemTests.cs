/*
 * Loads calibration data into a DilutionSystem built over three dilution settings and checks which
 * settings each calibration set exposes. FromRealData fills the sets, and SwitchSet picks one by
 * mask count and, optionally, by method name.
 */
using Olfactometer.Data;
using Olfactometer.Evo;
using Olfactometer.Motors;

namespace EvoControl.Tests;

public class DilutionSystemTests
{
    /// <summary>
    /// The blank has ID 0, and PWMBlank 40 shows up again as the blank's PWMValue after loading.
    /// </summary>
    private static DilutionSystem NewSystem() =>
        new([new DilutionSetting { ID = 0 }, new DilutionSetting { ID = 1, M1 = 1, M2 = 0 }, new DilutionSetting { ID = 2, M1 = 2, M2 = 3 }],
            null!, null!, new EvoOutputAggregate()) { PWMBlank = 40 };

    [Fact]
    public void FromRealData_builds_the_mask_sets_and_SwitchSet_picks_one()
    {
        var dilutions = NewSystem();
        dilutions.FromRealData(
            new Dictionary<int, SingleCalibration>
            {
                [1] = new() { Id = 1, Value1 = 4096, Value2 = 2048, PWMOneMask = 120 },
                [2] = new() { Id = 2, Value1 = -1, Value2 = 512, PWMTwoMask = 80 },
                [7] = new() { Id = 7, Value1 = 16, Value2 = 8 },
            },
            new Dictionary<string, IEnumerable<PerMethodSingleCalibration>>
            {
                ["3bag"] = [new PerMethodSingleCalibration { ID = 2, Value = 30, PWM = 5 }],
            });

        // single mask after loading: the blank and ID 1 (ID 2 has no single-mask value, ID 7 is unknown)
        Assert.Equal([0, 1], dilutions.Dilutions.Select(d => d.ID));
        Assert.Equal(4096, dilutions.Dilutions[1].Value);
        Assert.Equal(120, dilutions.Dilutions[1].PWMValue);
        Assert.Equal(40, dilutions.Dilutions[0].PWMValue);

        // Set 2 takes each calibration's Value2, so ID 2 now appears with its Value2 of 512. M1
        // and M2 still come from the settings passed to the constructor.
        dilutions.SwitchSet(2);
        Assert.Equal([0, 1, 2], dilutions.Dilutions.Select(d => d.ID));
        Assert.Equal(512, dilutions.Dilutions[2].Value);
        Assert.Equal((2, 3), (dilutions.Dilutions[2].M1, dilutions.Dilutions[2].M2));

        Assert.True(dilutions.HasSetForMethod("3bag"));
        // A method set holds the blank plus that method's entries only, so ID 1 drops out and ID 2
        // takes the method's Value 30. An unknown method name throws.
        dilutions.SwitchSet(1, "3bag");
        Assert.Equal([0, 2], dilutions.Dilutions.Select(d => d.ID));
        Assert.Equal(30, dilutions.Dilutions[1].Value);
        Assert.Throws<ArgumentException>(() => dilutions.SwitchSet(1, "none"));
    }
}
