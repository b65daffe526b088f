using UnityEngine;

namespace Feltarium
{
    /// <summary>
    /// How far a camera must stand back from its target to see the whole table.
    /// </summary>
    public static class CameraFraming
    {
        public static float RequiredDistance(Quaternion rotation, Vector3 target, float verticalFovDegrees, float aspect, float margin)
        {
            float tangent = Mathf.Tan(verticalFovDegrees * .5f * Mathf.Deg2Rad);
            Vector3 forward = rotation * Vector3.forward;
            Vector3 up = rotation * Vector3.up;
            Vector3 right = rotation * Vector3.right;
            float distance = 0f;
            // Every corner of the table, on the floor of the bed and at the rail tops, must fit
            // both the vertical and the horizontal field of view.
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 relative = new Vector3((corner & 1) == 0 ? -1.31f : 1.31f, (corner & 4) == 0 ? 0f : .08f,
                    (corner & 2) == 0 ? -.75f : .75f) - target;
                float depth = Vector3.Dot(relative, forward);
                distance = Mathf.Max(distance, Mathf.Max(Mathf.Abs(Vector3.Dot(relative, up)) / tangent - depth,
                    Mathf.Abs(Vector3.Dot(relative, right)) / (tangent * aspect) - depth));
            }
            return distance * margin;
        }
    }
}
