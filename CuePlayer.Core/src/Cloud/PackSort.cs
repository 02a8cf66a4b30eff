/*
 * Declares the three-member PackSort enum; it carries no logic.
 */
namespace CuePlayer.Core.Cloud;

public enum PackSort { Recommended, Popular, Newest }
