// Stand-in for the game's cosmetics and player colors: the cosmetic pieces on a player's rig, their
// springs, the materials that take the player's colors, and the palette. Only what the mod uses;
// the game's own code is not available here.
using System.Collections.Generic;
using UnityEngine;

/// <summary>A cosmetic piece worn on the rig.</summary>
public partial class Cosmetic : MonoBehaviour
{
    public SemiFunc.CosmeticType type;
}

/// <summary>The springs that make a cosmetic piece swing.</summary>
public partial class CosmeticSprings : MonoBehaviour { }

/// <summary>A material of the rig that takes the player's color of its cosmetic type.</summary>
public partial class PlayerMaterial : MonoBehaviour
{
    public Material material;
    public SemiFunc.CosmeticType cosmeticType;

    /// <summary>The color from the palette last set; the stand-in Material holds no properties of its own.</summary>
    public Color color;

    /// <summary>Gives this rig its own material, so that coloring it leaves the other rigs alone.</summary>
    public void Setup() => material = new Material { name = material ? material.name + " (Instance)" : name };

    /// <summary>Colors the material (its albedo, emission and fresnel properties) with a color of the palette.</summary>
    public void ColorSet(int albedoColorId, int emissionColorId, int fresnelColorId, int colorIndex) =>
        color = MetaManager.instance.colors[colorIndex];
}

/// <summary>The game's palette of player colors.</summary>
public partial class MetaManager : MonoBehaviour
{
    public static MetaManager instance;
    public List<Color> colors = new();

    private void Awake() => instance = this;
}
