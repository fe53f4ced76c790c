/*
 * Declares a read-only flag that implementers expose while an animation is running.
 */
namespace Inf2Setup {
	interface IAnimated { bool Animating { get; } }
}
