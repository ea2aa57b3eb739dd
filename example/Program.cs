/*
 * Starts the plug-in in the stand-in host: a scene with a few statuses on the wizard, the plug-in
 * loaded with wizard badges turned on in its config file, three seconds of frames, then what is
 * on screen. With --menu the mod menu is installed too: its page is printed and the HUD editor is
 * opened from the page's button.
 */
using System;
using System.IO;
using System.Linq;
using BrigadeModMenu;
using Example;
using StatusEffects.BepInExPlugin;

bool menu = args.Contains("--menu");
var dir = Directory.CreateTempSubdirectory("status-effects-").FullName;
File.WriteAllText(Path.Combine(dir, Plugin.Guid + ".cfg"), "[StatusEffects]\nAboveWizard = true\n");

var scene = Host.BuildScene();
Host.AddStatuses(scene);
Host.Load(dir, menu);
Host.Run(3f);
Console.WriteLine("On screen:");
foreach (var line in Host.Badges()) Console.WriteLine("  " + line);
if (menu) ShowMenu();

static void ShowMenu()
{
    var page = Menu.Pages.Find(p => p.Title == "Status Effects");
    Console.WriteLine($"Page \"{page.Title}\":");
    foreach (var item in page.Items)
        Console.WriteLine("  " + (item.Buttons != null ? string.Join(" ", item.Buttons.Select(b => $"[{b.Label}]"))
            : item.Entry != null ? $"{item.Label()} = {item.Entry.BoxedValue}" : item.Label()));
    page.Items.First(i => i.Buttons != null).Buttons[0].Click();
    Console.WriteLine("HUD editor preview:");
    foreach (var line in Host.Badges().Where(l => l.StartsWith("StatusEffectsPreview"))) Console.WriteLine("  " + line);
}
