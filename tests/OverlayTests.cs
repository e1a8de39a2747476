/*
 * Checks the overlay windows that go with the pet: a bush visit started from the live pet's menu,
 * the ground shadow's place under the feet and its menu switch, and the static Render methods of
 * Bush and GroundShadow measured by summed alpha. The live tests poll the pet's JSON snapshot with
 * WaitFor and read window state through Do. The render test draws bitmaps directly, with no pet
 * running.
 */
using System.Drawing;
using System.Windows.Forms;
using TelvoVex;
using Xunit;
using static Tests.Snapshot;

namespace Tests
{
    public class OverlayTests
    {
        [Fact]
        public void BushVisitShowsTheBushAndEndsAsOneAntic()
        {
            using (LivePet pet = new LivePet(p => p.Wander = false))
            {
                pet.Click("ბუჩქის მორწყვა");
                // Within 2 s of the click the bush must be showing and the visit count must have
                // reached one.
                Assert.NotNull(pet.WaitFor(json => Value(json, "bushVisible") == "true" && Number(json, "bushVisits") == 1, 2));
                // Null here means the antic is still running after 5.5 s; the next wait of up to 3
                // s then expects it finished, so the visit must last between about 5.5 and 8.5 s.
                Assert.Null(pet.WaitFor(json => Number(json, "finishedAntics") == 1, 5.5));
                string done = pet.WaitFor(json => Number(json, "finishedAntics") == 1, 3);
                Assert.NotNull(done);
                Assert.Equal("false", Value(done, "bushVisible"));
                Assert.Equal("None", Value(done, "antic"));
            }
        }

        [Fact]
        public void ShadowStandsUnderTheFeetUntilTurnedOff()
        {
            using (LivePet pet = new LivePet(p => p.Wander = false))
            {
                GroundShadow shadow = pet.Field<GroundShadow>("shadow");
                Rectangle feet = pet.Do(() => pet.Pet.Bounds), under = pet.Do(() => shadow.Bounds);
                Assert.True(pet.Do(() => shadow.Visible));
                // The shadow's centre must lie within 2 px of the pet's centre, and its top
                // between its own height plus 4 px above the feet and the feet's bottom.
                Assert.InRange(under.Left + under.Width / 2, feet.Left + feet.Width / 2 - 2, feet.Left + feet.Width / 2 + 2);
                Assert.InRange(under.Top, feet.Bottom - under.Height - 4, feet.Bottom);
                pet.Click("მკრთალი ჩრდილი");
                Assert.False(pet.Do(() => shadow.Visible));
                Assert.True(Home.Saved("Shadow", "false"));
            }
        }

        /// <summary>
        /// Sums the alpha of every pixel as a rough measure of how much is drawn; e.g. a fully
        /// opaque 100 by 100 image gives 100 × 100 × 255 = 2,550,000.
        /// </summary>
        static int Alpha(Bitmap image)
        {
            int sum = 0;
            for (int y = 0; y < image.Height; y++) for (int x = 0; x < image.Width; x++) sum += image.GetPixel(x, y).A;
            return sum;
        }

        [Fact]
        public void SceneFadesAndWatersAndShadowShrinksWithLift()
        {
            // The third argument scales opacity: half of it must give 40 to 60 percent of the full
            // alpha, and zero must give none; with the last flag set the total must exceed the
            // plain render.
            using (Bitmap full = Bush.Render(1, 3, 1, false), half = Bush.Render(1, 3, .5, false), gone = Bush.Render(1, 3, 0, false), wet = Bush.Render(1, 3, 1, true))
            {
                Assert.InRange(Alpha(half), Alpha(full) * .4, Alpha(full) * .6);
                Assert.Equal(0, Alpha(gone));
                Assert.True(Alpha(wet) > Alpha(full));
            }
            // The third argument lifts the shadow: at 60 it must carry under half the grounded
            // alpha, and the walking flag must add to it.
            using (Bitmap ground = GroundShadow.Render(1, false, 0), high = GroundShadow.Render(1, false, 60), walking = GroundShadow.Render(1, true, 0))
            {
                Assert.True(Alpha(high) < Alpha(ground) / 2);
                Assert.True(Alpha(walking) > Alpha(ground));
            }
        }
    }
}
