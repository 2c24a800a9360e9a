/*
 * Maps animation clip names to one-byte ids and back, and marks which clips play once instead of
 * looping. It also lists the clips each species can be previewed with and the timed clips that
 * fill peaceful idle time, and gives the player-facing name of each clip. Id and Name are inverses
 * over Clips, so a clip's position in Clips is the byte a Pet stores in Anim. Unknown names and
 * out-of-range ids both fall back to Idle. Display reads CozyPetPlugin.IsKorean on every call, so
 * a language change shows up on the next lookup.
 */
using System.Collections.Generic;
using System;

namespace CozyPet;

internal static class PetAssets
{
    /// <summary>
    /// Pet.Create combines these file names with CozyPetPlugin.Folder and loads the result with
    /// GlbScene.Open.
    /// </summary>
    public const string DogFile = "CozyPet_Dog.glb";
    public const string CatFile = "CozyPet_Cat.glb";

    /// <summary>Animation clip names. A clip's index here is its id.</summary>
    public static readonly string[] Clips =
    {
        "Idle", "Walk", "Run", "Attack", "Sleep", "Happy", "Dislike", "ScaredFlee", "Sit",
        "PickUp", "PutDown", "Hit", "Death", "Eat", "Alert", "Petted", "LevelUp", "Hungry",
        "CarryWalk", "CarryRun",
        "Yawn",
        "LookAround",
        "LieDown",
        "Shake",
        "ScratchEar",
        "Sniff",
        "TailChase",
        "RollOver",
        // the cat's own set
        "Stretch",
        "Groom",
        "LoafSleep",
        "Knead",
        "TailSwish",
    };
    /// <summary>
    /// Loops returns false only for names in this set; every other name loops, including names that
    /// are not in Clips. In both peaceful tables, the zero-second entries (Yawn, Shake, Stretch)
    /// are exactly clips from this set.
    /// </summary>
    private static readonly HashSet<string> OneShot = new() { "Attack", "PickUp", "PutDown", "Hit", "Death", "LevelUp", "Yawn", "Shake", "Stretch" };

    /// <summary>The animations a dog can be previewed with.</summary>
    public static readonly string[] DogPreview =
    {
        "Idle", "Walk", "Run", "Attack", "Sleep", "Happy", "Dislike", "ScaredFlee", "Sit",
        "PickUp", "PutDown", "Hit", "Death", "Eat", "Alert", "Petted", "LevelUp", "Hungry",
        "CarryWalk", "CarryRun", "Yawn", "LookAround", "LieDown", "Shake", "ScratchEar", "Sniff", "TailChase", "RollOver",
    };
    /// <summary>
    /// Shares its first 23 entries with DogPreview and ends with the five cat-only clips instead of
    /// the five dog-only ones, so both lists hold 28 names.
    /// </summary>
    public static readonly string[] CatPreview =
    {
        "Idle", "Walk", "Run", "Attack", "Sleep", "Happy", "Dislike", "ScaredFlee", "Sit",
        "PickUp", "PutDown", "Hit", "Death", "Eat", "Alert", "Petted", "LevelUp", "Hungry",
        "CarryWalk", "CarryRun", "Yawn", "LookAround", "LieDown", "Stretch", "Groom", "LoafSleep", "Knead", "TailSwish",
    };

    public static byte Id(string clip)
    {
        // IndexOf gives -1 for a name not in Clips. That maps to 0, which is "Idle" only while
        // Idle stays first, so reordering Clips changes every stored id.
        int i = Array.IndexOf(Clips, clip);
        return (byte)(i < 0 ? 0 : i);
    }
    /// <summary>
    /// Ids from Clips.Length (33) up to 255 read back as "Idle"; for example, Name(5) is "Happy".
    /// </summary>
    public static string Name(byte id) => id < Clips.Length ? Clips[id] : "Idle";
    public static bool Loops(string clip) => !OneShot.Contains(clip);

    /// <summary>
    /// What the peaceful behaviour shows instead of a flat Idle: (clip, seconds).
    /// </summary>
    public static readonly (string clip, float seconds)[] DogPeaceful =
    {
        ("LookAround", 4.0f),
        ("Yawn", 0f),
        ("Sniff", 4.8f),
        ("Shake", 0f),
        ("ScratchEar", 3.6f),
        ("TailChase", 3.6f),
        ("RollOver", 4f),
        ("LieDown", 8f),
        ("Sit", 6f),
    };

    /// <summary>
    /// The cat's turn.
    /// </summary>
    public static readonly (string clip, float seconds)[] CatPeaceful =
    {
        ("LookAround", 4.0f),
        ("Yawn", 0f),
        ("Groom", 6f),
        ("TailSwish", 6f),
        ("Stretch", 0f),
        ("Knead", 5f),
        ("LoafSleep", 10f),
        ("LieDown", 8f),
        ("Sit", 6f),
    };

    /// <summary>
    /// The name in the game's own language. This is only what a player reads.
    /// </summary>
    public static string Display(string clip)
    {
        // Falls back to the English clip name when the game is not in Korean or the clip has no
        // entry.
        return CozyPetPlugin.IsKorean && Korean.TryGetValue(clip, out var kr) ? kr : clip;
    }

    /// <summary>
    /// Has one entry for each of the 33 names in Clips, so a clip added there also needs a
    /// translation here.
    /// </summary>
    private static readonly Dictionary<string, string> Korean = new()
    {
        { "Idle", "대기" },          { "Walk", "걷기" },          { "Run", "뛰기" },
        { "Attack", "공격" },        { "Sleep", "잠자기" },        { "Happy", "좋아하기" },
        { "Dislike", "싫어하기" },    { "ScaredFlee", "겁먹고 도망" }, { "Sit", "앉아서 기다리기" },
        { "PickUp", "줍기" },        { "PutDown", "내려놓기" },     { "Hit", "피격" },
        { "Death", "쓰러짐" },        { "Eat", "먹기" },          { "Alert", "경계" },
        { "Petted", "쓰다듬 받기" },   { "LevelUp", "레벨업" },      { "Hungry", "배고픔" },
        { "CarryWalk", "물고 걷기" },  { "CarryRun", "물고 뛰기" },
        { "Yawn", "하품" },       { "LookAround", "두리번거리기" }, { "LieDown", "엎드려 쉬기" },
        { "Shake", "몸 털기" },   { "ScratchEar", "귀 긁기" },      { "Sniff", "냄새 맡기" },
        { "TailChase", "꼬리 쫓기" }, { "RollOver", "배 보이기" },    { "Stretch", "기지개" },
        { "Groom", "그루밍" },   { "LoafSleep", "식빵 자세 잠" }, { "Knead", "꾹꾹이" },
        { "TailSwish", "꼬리 살랑" },
    };
}
