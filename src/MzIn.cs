/*
 * Static input helpers that the flight code reads each frame: plain key and mouse checks, fire,
 * climb and sink mapped to rebindable actions with default keys, and the movement-input flags
 * passed straight through.
 */
using UnityEngine;

namespace BriteNor
{
	// Each key check uses the rebindable InControl action when one is given, with the default key
	// as fallback.
	public static class MzIn
	{
		public static bool Key(KeyCode k)
		{
			return Input.GetKey(k);
		}

		public static bool Key(KeyCode k, InControl.PlayerAction a)
		{
			// A bound action replaces the default key entirely, and the KeyCode is read only when
			// the action is null.
			return a != null ? a.IsPressed : Input.GetKey(k);
		}

		public static bool KeyDown(KeyCode k, InControl.PlayerAction a)
		{
			return a != null ? a.WasPressed : Input.GetKeyDown(k);
		}

		public static bool KeyDown(KeyCode k)
		{
			return Input.GetKeyDown(k);
		}

		public static bool Mouse(int b)
		{
			return Input.GetMouseButton(b);
		}

		public static bool MouseDown(int b)
		{
			return Input.GetMouseButtonDown(b);
		}

		public static bool Busy(bool real) { return real; }

		public static bool JumpOf(MovementInput m) { return m.jump; }

		public static bool DownOf(MovementInput m) { return m.down; }

		public static float StrafeOf(MovementInput m)
		{
			return m.moveStrafe;
		}

		public static bool Fire()
		{
			// Either the fire key (Space by default) or the held left mouse button alone is enough
			// to fire.
			return Key(KeyCode.Space, MzKeys.Fire) || Input.GetMouseButton(0);
		}

		public static bool FireDown()
		{
			return KeyDown(KeyCode.Space, MzKeys.Fire) || Input.GetMouseButtonDown(0);
		}

		public static bool LiftUp(MovementInput m)
		{
			return Key(KeyCode.LeftShift, MzKeys.Climb);
		}

		public static bool LiftDown(MovementInput m)
		{
			// Sinking also follows the movement input's down flag, so it works even when no sink
			// action is bound.
			return m.down || Key(KeyCode.LeftControl, MzKeys.Sink);
		}
	}
}
