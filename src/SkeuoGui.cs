using UnityEngine;

namespace Feltarium
{
    /// <summary>
    /// The HUD's drawing kit: leather and wood panels, brass trim, buttons, the turn timer, the power
    /// track and the shoot face. Textures and styles are made lazily because GUI is only usable inside
    /// OnGUI.
    /// </summary>
    public sealed class SkeuoGui
    {
        private Texture2D leather, wood, darkRim, brass, brassFace, buttonFace, urgentRim, track;
        private GUIStyle buttonStyle, primaryStyle, timerStyle, titleStyle, captionStyle;

        public void LeatherPanel(Rect r) { Prepare(); Panel(r, darkRim, leather); }

        public void WoodPanel(Rect r) { Prepare(); Panel(r, darkRim, wood); }

        public void TitleLine(Rect r) { Prepare(); GUI.DrawTexture(r, brass); }

        public bool Button(Rect r, string text, bool primary, bool selected)
        {
            Prepare();
            Panel(r, selected ? brass : darkRim, primary ? brassFace : buttonFace);
            // The face is already drawn, so the button itself is only its text; one GUI.Button a
            // button keeps the stand-in's screen listing it once.
            return GUI.Button(r, text, primary ? primaryStyle : buttonStyle);
        }

        public void Timer(Rect r, string text, bool urgent)
        {
            Prepare();
            Panel(r, urgent ? urgentRim : brass, leather);
            timerStyle.normal.textColor = urgent ? new Color(1f, .45f, .33f) : new Color(.97f, .92f, .79f);
            GUI.Label(r, text, timerStyle);
        }

        public void PowerTrack(Rect r, float power)
        {
            Prepare();
            Panel(r, darkRim, track);
            GUI.DrawTexture(new Rect(r.x + 3f, r.y + 3f, (r.width - 6f) * Mathf.Clamp01(power), r.height - 6f), brassFace);
        }

        public void ActionFace(Rect r, string title, string caption)
        {
            Prepare();
            Panel(r, darkRim, brassFace);
            GUI.Label(new Rect(r.x, r.y, r.width, r.height * .62f), title, titleStyle);
            GUI.Label(new Rect(r.x, r.y + r.height * .55f, r.width, r.height * .4f), caption, captionStyle);
        }

        private static void Panel(Rect r, Texture2D rim, Texture2D face)
        {
            // The rim is drawn whole and the face inset over it, so the border stays 2 px however
            // far the panel is stretched.
            GUI.DrawTexture(r, rim);
            GUI.DrawTexture(new Rect(r.x + 2f, r.y + 2f, r.width - 4f, r.height - 4f), face);
        }

        private void Prepare()
        {
            if (buttonStyle != null) { return; }
            leather = Gradient(new Color(.36f, .2f, .12f), new Color(.22f, .12f, .07f), .03f);
            wood = Gradient(new Color(.47f, .29f, .15f), new Color(.3f, .17f, .08f), .08f);
            darkRim = Gradient(new Color(.12f, .07f, .04f), new Color(.12f, .07f, .04f), 0f);
            brass = Gradient(new Color(.96f, .78f, .42f), new Color(.7f, .5f, .22f), 0f);
            brassFace = Gradient(new Color(.93f, .76f, .43f), new Color(.66f, .47f, .2f), .02f);
            buttonFace = Gradient(new Color(.3f, .18f, .1f), new Color(.18f, .1f, .06f), 0f);
            urgentRim = Gradient(new Color(.95f, .35f, .24f), new Color(.7f, .2f, .13f), 0f);
            track = Gradient(new Color(.07f, .05f, .04f), new Color(.16f, .11f, .07f), 0f);
            Color paper = new Color(.97f, .92f, .79f), ink = new Color(.18f, .1f, .04f);
            buttonStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 16, fontStyle = FontStyle.Bold, normal = { textColor = paper } };
            primaryStyle = new GUIStyle(buttonStyle) { normal = { textColor = ink } };
            timerStyle = new GUIStyle(buttonStyle) { fontSize = 19 };
            titleStyle = new GUIStyle(primaryStyle) { fontSize = 24 };
            captionStyle = new GUIStyle(primaryStyle) { fontSize = 14, fontStyle = FontStyle.Normal };
        }

        private static Texture2D Gradient(Color top, Color bottom, float grain)
        {
            // A vertical ramp (row 0 is the bottom in texture space); the grain is a faint stripe
            // pattern that reads as wood or leather when the texture is stretched sideways.
            var texture = new Texture2D(1, 32, TextureFormat.RGBA32, false);
            for (int y = 0; y < 32; y++)
            {
                Color c = Color.Lerp(bottom, top, y / 31f) * (1f + grain * Mathf.Sin(y * 1.9f));
                c.a = 1f;
                texture.SetPixel(0, y, c);
            }
            texture.Apply(); return texture;
        }
    }
}
