using UnityEngine;

namespace Feltarium
{
    /// <summary>
    /// Scene dressing: the lamp over the table and the number discs on object balls.
    /// </summary>
    public static class BilliardsArt
    {
        public static void Install(Camera camera)
        {
            // A spot a metre and a half above the table centre, pointing straight down, lights the
            // cloth evenly from whichever side the camera looks.
            var lamp = new GameObject("Table Light").AddComponent<Light>();
            lamp.type = LightType.Spot;
            lamp.intensity = 2.2f;
            lamp.range = 4f;
            lamp.color = new Color(1f, .95f, .84f);
            lamp.shadows = LightShadows.Soft;
            lamp.transform.SetPositionAndRotation(new Vector3(0f, 1.5f, 0f), Quaternion.LookRotation(Vector3.down, Vector3.forward));
        }

        public static void DressBall(GameObject ball, int number)
        {
            if (number <= 0) { return; }
            GameObject disc = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            disc.name = "Number " + number;
            Object.Destroy(disc.GetComponent<Collider>());
            Shader shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null) { shader = Shader.Find("Standard"); }
            disc.GetComponent<Renderer>().material = new Material(shader) { color = Color.white };
            // In the ball's local units (diameter 1): a flattened disc sunk into the top so that only
            // its cap, about a third of the ball across, shows above the surface.
            disc.transform.SetParent(ball.transform, false);
            disc.transform.localPosition = new Vector3(0f, .43f, 0f);
            disc.transform.localScale = new Vector3(.42f, .16f, .42f);
        }
    }
}
