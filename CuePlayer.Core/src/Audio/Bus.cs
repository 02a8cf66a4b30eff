/*
 * Declares two small enums, Bus and Duck, with no behaviour.
 */
namespace CuePlayer.Core.Audio;

public enum Bus { Music, Fx }

public enum Duck { Announce, Pad, Background }
