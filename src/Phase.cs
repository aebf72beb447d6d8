/*
 * Holds the Phase enum, four states listed from Unpaired to Recording.
 */
namespace Quamera;

public enum Phase { Unpaired, Pairing, Paired, Recording }
