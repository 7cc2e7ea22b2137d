/*
 * A clickable area of the window drawn with up to three pieces of art (normal, hover, pressed).
 * It keeps its state and tells which art to draw; MainForm does the hit testing and painting.
 */
using System;
using System.Drawing;

namespace VelnoLin.UI
{
    internal sealed class ImageButton
    {
        private const float DisabledFactor = 0.5f;
        private const float PressedFactor = 0.8f;
        private const float HoverFactor = 1.2f;

        private readonly string normal;
        private readonly string hover;
        private readonly string pressed;

        /// <param name="hover">May be null: the normal art is lightened instead.</param>
        /// <param name="pressed">May be null: the normal art is darkened instead.</param>
        public ImageButton(RectangleF bounds, string normal, string hover, string pressed)
        {
            Bounds = bounds;
            this.normal = normal;
            this.hover = hover;
            this.pressed = pressed;
        }

        public RectangleF Bounds { get; }
        public string ToolTip { get; set; }
        public bool Enabled { get; set; } = true;
        public bool IsHovered { get; set; }
        public bool IsPressed { get; set; }

        public event Action Click;

        /// <summary>Raises Click only while the button is enabled.</summary>
        public void PerformClick()
        {
            if (Enabled)
                Click?.Invoke();
        }

        /// <summary>The art for the current state and the colour factor to draw it with.</summary>
        public (string asset, float factor) CurrentVisual()
        {
            if (!Enabled)
                return (normal, DisabledFactor);
            if (IsPressed)
                return pressed != null ? (pressed, 1f) : (normal, PressedFactor);
            if (IsHovered)
                return hover != null ? (hover, 1f) : (normal, HoverFactor);
            return (normal, 1f);
        }
    }
}
