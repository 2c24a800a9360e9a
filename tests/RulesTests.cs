/*
 * Checks pure rules without the host: name cleaning, carry pose defaults, and levelling by XP.
 */
using CozyPet;
using Xunit;

public class RulesTests
{
    [Fact]
    public void NameIsCutToTenCharactersAndTrimmed()
    {
        // Trimming comes before the ten-character cut: the trimmed name cuts to Mr Fluffy with a
        // trailing space, and that space is removed as well.
        Assert.Equal("Mr Fluffy", PetNames.Clean("  Mr Fluffy Pants "));
        Assert.Equal("Bo", PetNames.Clean("<B>o\u0001"));
        Assert.Equal("", PetNames.Clean(null));
    }

    [Fact]
    public void CarryPoseDefaultsDifferByView()
    {
        var fp = CarryPose.DefaultFor(PetSpecies.Dog, true);
        var tp = CarryPose.DefaultFor(PetSpecies.Dog, false);
        Assert.Equal(60f, fp.RightRaise);
        Assert.Equal(-30f, tp.RightSpread);
        Assert.True(fp.ArmsChanged);
        Assert.False(new CarryPose().ArmsChanged);
        Assert.Equal("LoafSleep", fp.ClipFor(PetSpecies.Cat));
        Assert.Equal("Sleep", fp.ClipFor(PetSpecies.Dog));
    }

    [Fact]
    public void XpPassesSeveralLevelsAtOnceRefillsHpAndStopsAtTheTop()
    {
        var pet = new Pet { Hp = 5 };
        // 300 XP from level 1 gains two levels, and HP 5 is refilled to the new MaxHp of 40.
        Assert.Equal(2, pet.AddXp(300));
        Assert.Equal((3, 40, 40), (pet.Level, pet.Hp, pet.MaxHp));
        Assert.Equal(0, pet.AddXp(0));
        // A huge amount stops at level 10, and XP is held at 3200.
        Assert.Equal(7, pet.AddXp(99999));
        Assert.Equal((10, 3200, 100), (pet.Level, pet.Xp, pet.MaxHp));
    }
}
