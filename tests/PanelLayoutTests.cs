using System.Drawing;
using Xunit;

namespace BatteryPulse {
    public sealed class PanelLayoutTests {
        [Fact]
        public void PopupGoesAboveTheAnchorWhenThereIsRoom() {
            Point origin = PanelLayout.PopupOrigin(new Rectangle(0, 0, 1920, 1040), new Size(400, 300),
                new Point(1900, 1030), 6);
            Assert.Equal(new Point(1520, 724), origin);
        }

        [Fact]
        public void PopupGoesBelowATopTray() {
            Point origin = PanelLayout.PopupOrigin(new Rectangle(0, 30, 1920, 1050), new Size(400, 300),
                new Point(1900, 10), 6);
            Assert.Equal(new Point(1520, 30), origin);
        }

        [Fact]
        public void PopupThatWouldCoverTheAnchorMovesBesideIt() {
            var work = new Rectangle(0, 0, 1920, 400);
            var popup = new Size(400, 350);
            Assert.Equal(new Point(594, 50), PanelLayout.PopupOrigin(work, popup, new Point(1000, 200), 6));
            Assert.Equal(new Point(106, 50), PanelLayout.PopupOrigin(work, popup, new Point(100, 200), 6));
        }

        [Fact]
        public void WideGridIsThreeByThreeWithAWidePowerSavingCard() {
            Rectangle[] cards = PanelLayout.Cards(new Rectangle(0, 0, 300, 300), true, 10);
            Assert.Equal(Rectangle.FromLTRB(103, 0, 196, 93), cards[1]);
            Assert.Equal(Rectangle.FromLTRB(0, 206, 196, 300), cards[6]);
            Assert.Equal(Rectangle.FromLTRB(206, 206, 300, 300), cards[7]);
        }

        [Fact]
        public void NarrowGridIsTwoByFour() {
            Rectangle[] cards = PanelLayout.Cards(new Rectangle(0, 0, 300, 430), false, 10);
            Assert.Equal(Rectangle.FromLTRB(0, 110, 145, 210), cards[1]);
            Assert.Equal(Rectangle.FromLTRB(155, 0, 300, 100), cards[2]);
            Assert.Equal(Rectangle.FromLTRB(155, 330, 300, 430), cards[7]);
        }
    }
}
