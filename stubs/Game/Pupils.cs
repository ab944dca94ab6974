// Stand-in for the game's pupil size on PlayerEyes (the scale the eyes draw the pupils at, which the
// mod widens on a haunted avatar) and for the cosmetic type CosmeticSprings swing by. The game's own
// code is not available here.

public partial class PlayerEyes
{
    /// <summary>The pupils' scale, 1 at rest.</summary>
    public float pupilSizeMultiplier = 1f;
}

public partial class CosmeticSprings
{
    /// <summary>The cosmetic type of the piece these springs swing, which sets how they swing.</summary>
    public SemiFunc.CosmeticType cosmeticType;
}
