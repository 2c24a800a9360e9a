/*
 * The plug-in's small shared enums: pet species, shop supplies, pet commands and speech bubbles.
 */
namespace CozyPet
{
    /// <summary>Saves and messages clamp it to 0..1.</summary>
    internal enum PetSpecies : byte { Dog = 0, Cat = 1 }

    /// <summary>Indexes PetItems.Items: food two + carrier two + cushion two.</summary>
    internal enum SupplyKind : byte { DogFood, CatFood, DogCarrier, CatCarrier, DogCushion, CatCushion }

    /// <summary>In the command menu's order (its entry index is the command sent); network commands are
    /// clamped to 0..3. GetItem is the collect request, sent with the point the player looks at.</summary>
    internal enum PetCommand : byte { Follow, Stay, Fetch, Collect, GetItem = Collect }

    /// <summary>A pet's Bubble byte; 0 means no bubble.</summary>
    internal enum PetBubble : byte { None = 0, Heart, Food, Angry, Hurt }
}
