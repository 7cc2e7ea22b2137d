/*
 * The window's embedded art and the visuals and clicks of its image buttons.
 */
using System.Drawing;
using System.Linq;
using VelnoLin.UI;
using Xunit;

namespace VelnoLin.Tests
{
    public sealed class UiTests
    {
        [Fact]
        public void EveryAssetNamedByMainFormLoads()
        {
            // This gives thirteen fixed names plus normal, hover and pressed art for each of five
            // buttons, 23 names in all. Get throws ArgumentException when no resource has the
            // name, so a misnamed asset fails here before the Width check.
            var names = new[] { "background", "logo", "title_bar_dark", "news_panel", "progress_frame", "progress_fill", "minimize_button", "close_button" }
                .Concat(new[] { "website", "discord", "whatsapp", "settings", "play" }.SelectMany(b => new[] { b + "_normal", b + "_hover", b + "_pressed" }));
            foreach (var name in names)
                Assert.True(Assets.Get(name).Width > 0, name);
            // Get returns the cached Bitmap copy, so its size is the decoded PNG's pixel size.
            Assert.Equal(new Size(1639, 960), Assets.Get("background").Size);
        }

        [Fact]
        public void DisabledButtonIgnoresClickAndShowsDimmedNormalArt()
        {
            // The button is hovered and disabled at once. CurrentVisual checks Enabled first, so
            // the hover art must not win.
            var button = new ImageButton(new RectangleF(0, 0, 10, 10), "play_normal", "play_hover", "play_pressed") { Enabled = false, IsHovered = true };
            var clicks = 0;
            button.Click += () => clicks++;

            button.PerformClick();
            Assert.Equal(0, clicks);
            // A disabled button gets its normal art at DisabledFactor, 0.5, whatever its hover or
            // pressed state.
            var (asset, factor) = button.CurrentVisual();
            Assert.Equal("play_normal", asset);
            Assert.True(factor < 1);

            // PerformClick reads Enabled on each call, so the handler attached while the button
            // was disabled now fires.
            button.Enabled = true;
            button.PerformClick();
            Assert.Equal(1, clicks);
        }

        [Fact]
        public void PressedAndHoveredVisualsUseOwnArtOrShadeNormalArt()
        {
            var full = new ImageButton(RectangleF.Empty, "a", "a_hover", "a_pressed") { IsHovered = true };
            // This button has no hover or pressed art, so its normal art is shaded instead:
            // HoverFactor 1.2 lightens it and PressedFactor 0.8 darkens it.
            var bare = new ImageButton(RectangleF.Empty, "b", null, null) { IsHovered = true };

            Assert.Equal(("a_hover", 1f), full.CurrentVisual());
            var (asset, factor) = bare.CurrentVisual();
            Assert.Equal("b", asset);
            Assert.True(factor > 1);

            // CurrentVisual tests IsPressed before IsHovered, so with both set each button shows
            // its pressed visual.
            full.IsPressed = bare.IsPressed = true;
            Assert.Equal(("a_pressed", 1f), full.CurrentVisual());
            (asset, factor) = bare.CurrentVisual();
            Assert.Equal("b", asset);
            Assert.True(factor < 1);
        }
    }
}
