/*
 * Runs a small end-to-end example against a freshly created census database. It fills a view icon
 * cache from two stored view-icon attachments, renames one attachment's file and asks the cache to
 * update, printing the icon list after each step. It ends by printing the HTML of a multi-choice
 * slider control with one value selected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MqCenCore;
using MqUtilsNET;
using ServiceCensusCore;
using ServiceCensusCore.RequestEntities;

// Example: the view icon cache filled from a new census database holding two view-icon attachments,
// one icon updated, and three sliders with one selected.
class Program
{
    static void Main()
    {
        string folder = BRAVOVIOInstallationPaths.ServerFolder();
        Directory.CreateDirectory(folder);
        // Deleting the old database file first means each run starts from a new census database.
        File.Delete(Path.Combine(folder, "census.db"));
        // Writes the service logon file, naming the user and the census database file the session
        // should use.
        File.WriteAllText(Path.Combine(folder, "ServiceLogon.ini"), "User=svc\nCenSessionFile=census.db\n");
        MqCensusSessionCore census = new MqCensusSessionCore();
        census.OpenTrustedSession("svc", Path.Combine(folder, "census.db"), "");
        // Both rows get the view-icon category through @p0, so both are attachments the icon cache
        // can pick up.
        census.Store.Command("INSERT INTO tblAttachments (ProjectID, RecordID, nCategory, FileName) VALUES (1, 7, @p0, 'laptop.png'), (2, 2, @p0, 'admin.png')", DisplayPic.VIEW_ICON_CATEGORY).ExecuteNonQuery();

        List<ViewDisplayPic> icons = new List<ViewDisplayPic>();
        ViewIconCache cache = new ViewIconCache(new List<ViewDisplayPic>(), icons);
        cache.PreloadAllIcons();
        Print("After PreloadAllIcons:", icons);

        // The file name is changed in the database before cache.Update runs, so the second
        // printout can show whether the cached path follows the change.
        census.Store.Command("UPDATE tblAttachments SET FileName = 'laptop-2.png' WHERE ID = 1").ExecuteNonQuery();
        census.CloseSession();
        cache.Update(1, 1);
        Print("After Update(1, 1):", icons);

        List<FieldSimple> values = new List<FieldSimple> { new FieldSimple { ID = 1, Caption = "Wi-Fi" }, new FieldSimple { ID = 2, Caption = "Camera" }, new FieldSimple { ID = 3, Caption = "Bluetooth" } };
        Console.WriteLine("Sliders:");
        // The selected list holds "2", which matches the ID of the "Camera" value.
        Console.WriteLine(new MultiChoiceUI().GetHTML(values, new List<string> { "2" }, "Features"));
    }

    static void Print(string title, List<ViewDisplayPic> icons)
    {
        Console.WriteLine(title);
        icons.ForEach(i => Console.WriteLine($"  project {i.ProjectID}, attachment {i.RecordID}: {i.Path}"));
    }
}
