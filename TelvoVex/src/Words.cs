/*
 * Translates menu texts between Georgian and English. Get looks a Georgian text up in a fixed
 * table when the language is "en" and otherwise returns it unchanged. Apply walks a menu's items
 * and their drop-downs, rewriting each item's text from the Georgian stored in its Tag. Because
 * Apply saves the text into Tag on an item's first visit, the first call must come while items
 * still carry their Georgian text; after that, calls can switch either way.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace TelvoVex
{
    /// <summary>
    /// The menu's language. The code's own texts are Georgian; "en" turns them English and any
    /// other language keeps the Georgian. Texts without an entry (device names, "Zalsaria", "XXL",
    /// the language names) stay as they are.
    /// </summary>
    internal static class Words
    {
        /// <summary>
        /// Keys must match the Georgian texts exactly, dashes and spacing included; any other
        /// string misses and comes back unchanged.
        /// </summary>
        static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            { "თავისით სიარული", "Walk by itself" },
            { "ახლავე გაისეირნე", "Go for a walk now" },
            { "თათი დამიქნიე", "Wave a paw" },
            { "ახტი", "Jump" },
            { "გადაკოტრიალდი", "Roll over" },
            { "ასე დაჯექი", "Sit relaxed" },
            { "ასე ჯდომა თავისით", "Sit relaxed by itself" },
            { "ბურთით თამაში", "Play ball" },
            { "კიდიდან შემოიხედე", "Peek in from the edge" },
            { "მარცხნიდან", "From the left" },
            { "მარჯვნიდან", "From the right" },
            { "დამალობანა თავისით", "Hide and seek by itself" },
            { "წრეზე გიჟური სირბილი", "Zoomies in circles" },
            { "ბუჩქის მორწყვა", "Water the bush" },
            { "შიბას სიგიჟეები თავისით", "Shiba antics by itself" },
            { "დაიყეფე", "Bark" },
            { "ყეფის ხმა", "Bark sound" },
            { "ფანჯრების კიდეებზე სიარული", "Walk on window edges" },
            { "ხმის გამოტანა", "Sound output" },
            { "Windows-ის არჩეული დინამიკი", "Windows default speaker" },
            { "ზომა", "Size" },
            { "პატარა", "Small" },
            { "საშუალო", "Medium" },
            { "დიდი", "Large" },
            { "ფანჯრებთან განლაგება", "Place among windows" },
            { "On top of all — ყოველთვის ზემოთ", "On top of all windows" },
            { "Behind — ფანჯრების უკან", "Behind windows" },
            { "მკრთალი ჩრდილი", "Soft shadow" },
            { "ეკრანის ქვედა კიდეზე დაბრუნება", "Return to the bottom of the screen" },
            { "Windows-ის ჩატვირთვისას გაშვება", "Start at Windows sign-in" },
            { "დამალვა", "Hide" },
            { "გამოსვლა", "Exit" },
            { "Zalsaria ვერ გაეშვა. შეცდომა: ", "Zalsaria could not start. Error: " },
            { "Zalsaria — მარჯვენა კლიკი: მენიუ", "Zalsaria — right-click: menu" },
            { "Zalsaria — ხმა", "Zalsaria — sound" },
            { "ხმის გაშვება ვერ მოხერხდა: ", "The sound could not be played: " },
            { "ავტომატური გაშვება ვერ შეიცვალა: ", "Start at sign-in could not be changed: " },
        };

        internal static string Get(string georgian, string language)
        {
            string english;
            // Null comes back as null, and "EN" or "en-US" keep the Georgian because the
            // comparison is exact. For example, Get("ახტი", "en") gives "Jump", and Get("ახტი",
            // "ka") gives "ახტი".
            return language == "en" && georgian != null && English.TryGetValue(georgian, out english) ? english : georgian;
        }

        internal static void Apply(ToolStripItemCollection items, string language)
        {
            foreach (ToolStripItem item in items)
            {
                // Tag keeps the Georgian text the item was made with, so "ka" after "en" restores
                // it.
                if (item.Tag == null) item.Tag = item.Text;
                // Tag must hold a string; any other Tag makes this cast throw.
                item.Text = Get((string)item.Tag, language);
                ToolStripMenuItem parent = item as ToolStripMenuItem;
                // Recursion reaches nested drop-downs at any depth; items that are not
                // ToolStripMenuItem have no children to visit.
                if (parent != null) Apply(parent.DropDownItems, language);
            }
        }
    }
}
