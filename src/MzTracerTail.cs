/*
 * Each frame, places the line's second point along local -z at the distance travelled since the
 * start, capped at 7 m. The tail grows out from the start point and then keeps a fixed length.
 */
using UnityEngine;

namespace BriteNor
{
	// Stretches the tracer's line back toward where it started, up to Len metres.
	public class MzTracerTail : MonoBehaviour
	{
		private UnityEngine.LineRenderer lr;

		private Vector3 start;

		private bool started;

		private const float Len = 7f;

		private void Start()
		{
			this.lr = base.GetComponent<UnityEngine.LineRenderer>();
			this.start = base.transform.position;
			this.started = true;
		}

		private void LateUpdate()
		{
			if (this.lr == null)
			{
				return;
			}
			// If started is not yet set, the current position becomes the start.
			if (!this.started)
			{
				this.start = base.transform.position;
				this.started = true;
			}
			float len = Vector3.Distance(base.transform.position, this.start);
			this.lr.SetPosition(1, new Vector3(0f, 0f, -Mathf.Min(MzTracerTail.Len, len)));
		}
	}
}
