/*
 * Names three camera modes.
 */
namespace MikuGlider;

enum ThirdPersonCameraMode {
	FirstPerson,
	FreeOrbit,
	Shoulder
}
