namespace Zenrolix.Rules;

/// <summary>
/// The sixteen shapes a piece of debris can take.
/// </summary>
public enum DebrisShape : byte
{
    /// <summary>
    /// Values run 0 to 15 without gaps, so every shape fits in four bits.
    /// </summary>
    Teapot = 0,
    Duck = 1,
    Pawn = 2,
    Door = 3,
    Television = 4,
    Chair = 5,
    Piano = 6,
    Clock = 7,
    Globe = 8,
    LavaLamp = 9,
    Horse = 10,
    Telephone = 11,
    Jukebox = 12,
    Cake = 13,
    Cassette = 14,
    Flamingo = 15,
}
