/*
 * CheckNewVersion runs once, synchronously, with region, organisation id and name, each falling
 * back to a default when its argument is missing. StartChecker then runs with an interval of 1 and
 * a callback that signals an event and declines the offer. Main waits on that event before
 * StopChecker and reports CheckerRunning before and after.
 */
using System;
using System.Threading;
using AppUpdateLib;

// Plays the main program: checks for a new version once, then runs the timed checker for one tick.
// Needs BranoVex.exe and AppUpdateConfig.dll beside it.
class Program
{
    static void Main(string[] args)
    {
        string region = args.Length > 0 ? args[0] : "320105";
        string orgId = args.Length > 1 ? args[1] : "ORG001";
        string orgName = args.Length > 2 ? args[2] : "示例单位";

        // A failed check prints only Message; HaveNewVersion, NewVersion and UpdateImmediately are
        // read only on success.
        CommandResult result = new UpdateChecker().CheckNewVersion(region, orgId, orgName);
        if (!result.Success) Console.WriteLine("check failed: " + result.Message);
        else if (result.HaveNewVersion) Console.WriteLine("new version " + result.NewVersion + (result.UpdateImmediately ? " (update now)" : ""));
        else Console.WriteLine("no new version");

        var offered = new ManualResetEvent(false);
        // The callback sets offered so the wait below ends as soon as a version is offered, and it
        // returns false for that version.
        UpdateChecker.StartChecker(new CheckerParameter { Interval = 1, RegionId = region, ClientId = orgId, ClientName = orgName }, false, version =>
        {
            Console.WriteLine("checker offers version " + version + "; later");
            offered.Set();
            return false;
        });
        Console.WriteLine("checker running: " + UpdateChecker.CheckerRunning + ", waiting for its tick...");
        // WaitOne returns false after 70 seconds without a signal, and the checker is stopped
        // either way.
        if (!offered.WaitOne(TimeSpan.FromSeconds(70))) Console.WriteLine("no version offered");
        UpdateChecker.StopChecker();
        Console.WriteLine("checker running: " + UpdateChecker.CheckerRunning);
    }
}
