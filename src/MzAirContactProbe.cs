/*
 * Counts contact points during collisions, keyed by thisCollider and otherCollider names and the
 * contact height to one decimal. Take returns the tallies as one line of text and clears them, so
 * each call reports only the contacts since the previous one.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace BriteNor
{
	/// <summary>
	/// Counts the body's contacts by collider pair and contact height.
	/// </summary>
	public class MzAirContactProbe : MonoBehaviour
	{
		private readonly Dictionary<string, int> seen = new Dictionary<string, int>();

		private void OnCollisionStay(UnityEngine.Collision c)
		{
			foreach (ContactPoint p in c.contacts)
			{
				string k = ((p.thisCollider != null) ? p.thisCollider.name : "?") + " on " + ((p.otherCollider != null) ? p.otherCollider.name : "?") + " (y " + p.point.y.ToString("F1") + ")";
				int n;
				seen[k] = (seen.TryGetValue(k, out n) ? n + 1 : 1);
			}
		}

		public string Take()
		{
			if (this.seen.Count == 0)
			{
				return "none";
			}
			StringBuilder s = new StringBuilder();
			int i = 0;
			foreach (KeyValuePair<string, int> kv in this.seen)
			{
				// At most nine entries are written (i runs from 0 to 8). The rest are dropped but
				// still cleared.
				if (i++ > 8)
				{
					break;
				}
				s.Append(kv.Key).Append(" x").Append(kv.Value).Append("; ");
			}
			this.seen.Clear();
			return s.ToString();
		}
	}
}
