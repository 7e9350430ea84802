// Example: mobile data transfer on the Android stand-in. Usage: Mdt [SERVICES_URL]
using System;
using System.Text;
using System.Threading.Tasks;
using BraraVo;

/// <summary>
/// A console walk-through of MDT. It sends a text payload and waits for DataSendComplete, then
/// forces an app data update, waits for AppDataUpdated and prints every item's version, the
/// Organisations item and the optional items.
/// </summary>
static class MdtExample
{
    static async Task Main(string[] args)
    {
        var url = args.Length > 0 ? args[0] : "http://127.0.0.1:5000";
        MDT.Init("OBSERVATIONS", 3600, url + "/AuthenticationService", url + "/MobileDataTransferV2", "alice", "Alice#123", null);
        var mdt = MDT.Instance;

        var sent = new TaskCompletionSource<Guid>();
        // The handler is attached before SendData so that a fast completion is not missed.
        // TrySetResult ignores any repeat events.
        mdt.DataSendComplete += id => sent.TrySetResult(id);
        var id = await mdt.SendData(Encoding.UTF8.GetBytes("hello from the MDT example"));
        // This prints the id SendData returned next to the id the completion event reported.
        Console.WriteLine("sending " + id + "; sent " + await sent.Task);

        var updated = new TaskCompletionSource<bool>();
        // As with sending, the handler is attached before the update is forced.
        mdt.AppDataUpdated += () => updated.TrySetResult(true);
        mdt.ForceStartAppDataUpdate();
        await updated.Task;
        await Task.Delay(1000);
        foreach (var item in mdt.GetAppDataIDList())
            Console.WriteLine("app data: " + item + " version " + mdt.GetAppDataVersion(item));
        Console.WriteLine("Organisations:\n" + mdt.GetAppDataCompressedString("Organisations"));
        foreach (var optional in mdt.GetOptionalAppDataList())
            Console.WriteLine("optional: " + optional.AppDataID + " (" + optional.Description + ") version " + optional.NewVersion);
        // DeInit shuts down the instance that Init created.
        MDT.DeInit();
    }
}
