/*
 * Reshapes a vehicle's collision once. TryRaise measures the resting wheel bottoms and the axle
 * planes in the physics transform's space, then picks the lowest plain body box. It shortens that
 * box to the span between the axles with a higher underside, and has Add create front and rear
 * boxes for the overhangs. Every failed check leaves the vehicle untouched and returns null with
 * the reason in why. The child named MzHitFront marks a vehicle as done, so a repeated call
 * changes nothing.
 */
using System.Collections.Generic;
using UnityEngine;

// Lift a vehicle's lowest body box collider so that its underside clears the ground by a fixed
// margin over the wheel bottoms. The box is cut to the span between the axles, and two new boxes
// cover the overhangs at bumper height. Pure arithmetic over the already serialised transforms --
// no per-frame writes, nothing re-applied: the meshes keep their place and only the collider boxes
// move. The rigidbody's centre of mass and inertia are restored afterwards.
public static class MzHitboxCore
{
    // Underside of the lowest box, over the wheel bottoms, below which it is raised.
    public const float PickBelow   = 0.2f;
    // The same for the classes in Named; also how far the box must run past each axle.
    public const float NamedBelow  = 0.3f;
    // Least height left to any raised box.
    public const float MinHeight   = 0.15f;
    // Underside between the axles, over the wheel bottoms.
    public static float MidClear   = 0.18f;
    // Underside of the front and rear overhangs, over the wheel bottoms.
    public static float BumperClear = 0.33f;
    // Vehicle classes that use NamedBelow instead of PickBelow.
    public static readonly HashSet<string> Named = new HashSet<string>();

    // Returns a one-line log message, or null if nothing was done.
    public static string TryRaise(Transform phys, string cls, out string why)
    {
        // Named classes are only raised when their lowest box sits below NamedBelow.
        float pickBelow = cls != null && Named.Contains(cls) ? NamedBelow : PickBelow;
        why = "";
        if (phys == null)                       { why = "no physics transform";    return null; }
        if (phys.Find("MzHitFront") != null)    { why = "already raised";           return null; }
        WheelCollider[] wheels = phys.GetComponentsInChildren<WheelCollider>(true);
        if (wheels.Length < 4)                  { why = wheels.Length + " wheels"; return null; }
        // band averages each wheel's resting bottom height: a centre at y 0.5 with
        // suspensionDistance 0.3, targetPosition 0.5 and radius 0.35 gives 0.5 - 0.15 - 0.35 = 0.
        // front and rear are the largest and smallest wheel z, taken as the axle planes.
        float band = 0f;  float front = float.MinValue, rear = float.MaxValue;
        foreach (WheelCollider w in wheels)
        {
            Vector3 c = phys.InverseTransformPoint(w.transform.TransformPoint(w.center));
            band += c.y - w.suspensionDistance * (1f - w.suspensionSpring.targetPosition) - w.radius;
            if (c.z > front) front = c.z;
            if (c.z < rear)  rear  = c.z;
        }
        band /= wheels.Length;
        if (front - rear < 1f) { why = "axles too close"; return null; }

        BoxCollider body = null;  float lowest = float.MaxValue;
        foreach (BoxCollider b in phys.GetComponentsInChildren<BoxCollider>(true))
        {
            // Only boxes on direct children of phys with identity rotation and unit scale qualify,
            // so a box's center plus its transform's localPosition is its position in phys space.
            // A box on phys itself is skipped as well, and on a tie the first box found is kept.
            if (b.isTrigger || b.transform.parent != phys) continue;
            if (b.transform.localRotation != Quaternion.identity
                || b.transform.localScale != Vector3.one) continue;
            float bl = b.transform.localPosition.y + b.center.y - b.size.y * 0.5f;
            if (bl < lowest) { lowest = bl; body = b; }
        }
        if (body == null) { why = "no body box"; return null; }

        Vector3 t0 = body.transform.localPosition;
        Vector3 c0 = body.center + t0, s0 = body.size;
        float b0 = c0.y - s0.y * 0.5f - band, top = c0.y + s0.y * 0.5f;
        float far = c0.z - s0.z * 0.5f, fore = c0.z + s0.z * 0.5f;
        if (b0 >= pickBelow) { why = "lowest box already " + b0.ToString("F2") + " m up"; return null; }
        // a through-corridor only: raising it must not change what crosses the axle planes.
        if (far > rear - NamedBelow || fore < front + NamedBelow) { why = "lowest box does not run past both axles"; return null; }

        // Changing colliders lets Unity recompute the centre of mass and inertia, so the values
        // read here are written back once the boxes are reshaped.
        Rigidbody rb = phys.GetComponentInParent<Rigidbody>();
        Vector3 com = Vector3.zero, it = Vector3.zero;  Quaternion rot = Quaternion.identity;
        bool rigid = rb != null;
        if (rigid) { com = rb.centerOfMass;  it = rb.inertiaTensor;  rot = rb.inertiaTensorRotation; }

        // Neither underside drops below the box's own underside, and neither is pushed higher than
        // MinHeight under its top. With band 0, underside 0.1 and top 1.1, the mid section gets
        // max(0.1, min(0.18, 0.95)) = 0.18 and the overhangs get max(0.18, min(0.33, 0.95)) =
        // 0.33.
        float undersideAxle  = Mathf.Max(c0.y - s0.y * 0.5f, Mathf.Min(band + MidClear,    top - MinHeight));
        float undersideBumper = Mathf.Max(undersideAxle,     Mathf.Min(band + BumperClear, top - MinHeight));

        // center is in the box's own transform space, hence the subtraction of t0. The middle box
        // now runs exactly from rear axle to front axle, and the two new boxes fill fore to front
        // and rear to far, so the original length and width are kept.
        body.center = new Vector3(c0.x, (undersideAxle + top) * 0.5f, (rear + front) * 0.5f) - t0;
        body.size   = new Vector3(s0.x, top - undersideAxle, front - rear);
        Add(body, phys, "MzHitFront",
            new Vector3(c0.x, (undersideBumper + top) * 0.5f, (front + fore) * 0.5f),
            new Vector3(s0.x, top - undersideBumper, fore - front));
        Add(body, phys, "MzHitRear",
            new Vector3(c0.x, (undersideBumper + top) * 0.5f, (far + rear) * 0.5f),
            new Vector3(s0.x, top - undersideBumper, rear - far));

        if (rigid) { rb.centerOfMass = com;  rb.inertiaTensor = it;  rb.inertiaTensorRotation = rot; }
        return string.Format("body box underside {0:F2} m over {1:F1} m: between the axles now {2:F2} m, overhangs ({3:F1} m front, {4:F1} m rear) {5:F2} m",
            b0, fore - far, undersideAxle - band, fore - front, rear - far, undersideBumper - band);
    }

    /// <summary>
    /// The new object sits at phys's origin with identity rotation and scale, so centre is given in
    /// phys space. Layer, tag and physic material are copied from the body box so collision
    /// filtering and friction match it; a tag assignment that throws is ignored and the default tag
    /// stays.
    /// </summary>
    static void Add(BoxCollider like, Transform phys, string name, Vector3 centre, Vector3 size)
    {
        GameObject g = new GameObject(name);
        g.transform.SetParent(phys, false);
        g.layer = like.gameObject.layer;
        try { g.tag = like.gameObject.tag; } catch { }
        BoxCollider b = g.AddComponent<BoxCollider>();
        b.center = centre;  b.size = size;  b.sharedMaterial = like.sharedMaterial;
    }
}
