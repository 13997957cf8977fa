/*
 * Declares the state sets used for hair animation and for deciding how a mission intro is handled.
 */
namespace MikuGlider;

internal enum HairAnimationState {
	Idle,
	Unfolding,
	Gliding,
	Folding
}

enum MissionIntroDecision {
	Ignored,
	Disabled,
	Skipped,
	Play
}
