/*
 * Drives a live pet through its context menu by Georgian item text and checks the effects. The
 * tests cover menu and tray texts after a language switch, the sign-in Run value in the user
 * registry, the topmost band, and how long the roll and relaxed sit take. Each test starts its own
 * LivePet from freshly written settings and disposes it at the end.
 */
using System.Windows.Forms;
using Microsoft.Win32;
using TelvoVex;
using Xunit;

namespace Tests
{
    public class MenuTests
    {
        [Fact]
        public void LanguageTurnsTheMenuAndTrayEnglishAndBack()
        {
            using (LivePet pet = new LivePet())
            {
                // Item matches the Tag before the Text, so the Georgian lookups below still find
                // items after their texts turn English.
                pet.Click("English");
                Assert.Equal("Exit", pet.Do(() => pet.Item("გამოსვლა").Text));
                Assert.Equal("From the left", pet.Do(() => pet.Item("მარცხნიდან").Text));
                Assert.Equal("Zalsaria — right-click: menu", pet.Do(() => pet.Field<NotifyIcon>("tray").Text));
                // The choice is checked in settings.json right after the click, so it must be
                // saved at once rather than on exit.
                Assert.True(Home.Saved("Language", "\"en\""));
                pet.Click("ქართული");
                Assert.Equal("გამოსვლა", pet.Do(() => pet.Item("გამოსვლა").Text));
                Assert.Equal("Zalsaria — მარჯვენა კლიკი: მენიუ", pet.Do(() => pet.Field<NotifyIcon>("tray").Text));
                Assert.True(Home.Saved("Language", "\"ka\""));
            }
        }

        [Fact]
        public void StartAtSignInAddsAndRemovesTheRunValue()
        {
            const string item = "Windows-ის ჩატვირთვისას გაშვება", run = @"Software\Microsoft\Windows\CurrentVersion\Run";
            using (LivePet pet = new LivePet())
            {
                pet.Click(item);
                // The value must be the executable's path in quotes, the exact form IsEnabled
                // compares against.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(run)) Assert.Equal("\"" + Application.ExecutablePath + "\"", key.GetValue("TelvoVex"));
                Assert.True(pet.Do(() => pet.Item(item).Checked));
                pet.Click(item);
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(run)) Assert.Null(key.GetValue("TelvoVex"));
                Assert.False(pet.Do(() => pet.Item(item).Checked));
            }
        }

        [Fact]
        public void BehindAndOnTopMoveThePetBetweenBands()
        {
            using (LivePet pet = new LivePet())
            {
                // A pet started without saved settings begins in the topmost band.
                Assert.True(pet.Do(() => WindowLayers.IsAbove(pet.Pet)));
                pet.Click("Behind — ფანჯრების უკან");
                Assert.False(pet.Do(() => WindowLayers.IsAbove(pet.Pet)));
                Assert.True(Home.Saved("AboveWindows", "false"));
                pet.Click("On top of all — ყოველთვის ზემოთ");
                Assert.True(pet.Do(() => WindowLayers.IsAbove(pet.Pet)));
                Assert.True(Home.Saved("AboveWindows", "true"));
            }
        }

        [Fact]
        public void RollAndRelaxedSitPlayTheirRowsAndReturnToIdle()
        {
            // Wandering is off, so only the clicked actions play.
            using (LivePet pet = new LivePet(p => p.Wander = false))
            {
                double roll = pet.Plays(13, () => pet.Click("გადაკოტრიალდი"), 1.5);
                // A roll lasts 8 × 0.19 = 1.52 s; the range allows for the wait to see row 13 and
                // for polling.
                Assert.InRange(roll, 1.2, 3);
                double sit = pet.Plays(14, () => pet.Click("ასე დაჯექი"), 13);
                // The sit lasts 13 s: 0.6 s down, 12 s relaxed and 0.4 s up. The 11 to 15 s range
                // allows for timing slack.
                Assert.InRange(sit, 11, 15);
            }
        }
    }
}
