/*
 * Stages, commits and tracks signed agent updates through a JSON journal on disk that records each
 * job's phase. StageAsync verifies a signed manifest, downloads and checks the binary, and marks
 * the journal "staged". Commit then starts the updater helper to apply it, and Acknowledged writes
 * a health file while an install or rollback is running. ReportAsync sends a finished result, and
 * Reported marks it as sent. The Gate lock guards the journal file and the _staging and _committed
 * flags, which stay set until Reported clears them, so a new job cannot start while one is in
 * flight.
 */
using System;using System.Diagnostics;using System.IO;using System.Net.Http.Headers;using System.Runtime.InteropServices;using System.Security.Principal;using System.Text;using System.Text.Json;using System.Threading;using System.Threading.Tasks;
namespace RemoteSupport.Agent;
internal sealed record UpdateJournal(string JobId,string Phase,string Version,string OldVersion,string OldHash,string Reason="",bool Reported=false);
internal sealed record UpdateHealth(string Version,int ProcessId,long Time);
internal static class AgentUpdates{
    internal static readonly string Root=Path.Combine(DeviceConfig.DirectoryPath,"updates");
    internal static readonly string KeyPath=Path.Combine(DeviceConfig.DirectoryPath,"update-public.pem");
    internal static readonly string Helper=Path.Combine(Path.GetDirectoryName(DeviceConfig.InstalledExe)!,"AlviLor.Updater.exe");
    internal static readonly string JournalPath=Path.Combine(Root,"journal.json");
    private static readonly object Gate=new();
    /// <summary>
    /// _firstAck is the tick count of the first acknowledgement during an install, with zero
    /// meaning not started. _staging holds the active job id, and _committed becomes true once the
    /// helper has been launched.
    /// </summary>
    private static long _firstAck;private static string? _staging;private static bool _committed;
    /// <summary>
    /// Yields major.minor.build, or an empty string when the assembly has no version.
    /// </summary>
    internal static string CurrentVersion=>typeof(AgentUpdates).Assembly.GetName().Version is {} v ? $"{v.Major}.{v.Minor}.{v.Build}" : "";
    /// <summary>
    /// Empty when updates are unsupported, the helper is missing, or reading or fingerprinting the
    /// key throws.
    /// </summary>
    internal static string KeyId{get{try{return UpdatePolicy.SupportsUpdates&&File.Exists(Helper)?UpdatePolicy.Fingerprint(File.ReadAllText(KeyPath)):"";}catch{return "";}}}
    internal static bool Busy{get{lock(Gate)return _staging!=null||_committed;}}
    internal static bool Terminal(string phase)=>phase is "succeeded" or "rolled_back" or "failed" or "rollback_failed";
    /// <summary>
    /// Ids that UpdatePolicy.JobId rejects throw before they are used as a path segment.
    /// </summary>
    internal static string JobPath(string id)=>UpdatePolicy.JobId(id)?Path.Combine(Root,id):throw new InvalidDataException();
    /// <summary>
    /// Writes to a .tmp sibling, flushes it through to disk, then moves it over the target. This
    /// way the target is replaced only after the full content has been written.
    /// </summary>
    internal static void Write<T>(string path,T value){
        var tmp=path+".tmp";
        using(var stream=new FileStream(tmp,FileMode.Create,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){JsonSerializer.Serialize(stream,value);stream.Flush(true);}
        File.Move(tmp,path,true);
    }
    /// <summary>
    /// Returns null when there is no journal. A null document or an invalid job id throws, which
    /// callers either catch or let propagate.
    /// </summary>
    internal static UpdateJournal? Journal(){
        if(!File.Exists(JournalPath))return null;
        var journal=JsonSerializer.Deserialize<UpdateJournal>(File.ReadAllBytes(JournalPath))??throw new InvalidDataException();
        if(!UpdatePolicy.JobId(journal.JobId))throw new InvalidDataException();
        return journal;
    }
    /// <summary>
    /// Proceeds only as LocalSystem in session 0. It then checks that none of the update paths, nor
    /// any of their parent directories, is a reparse point.
    /// </summary>
    internal static void RequireSystem(){
        using var identity=WindowsIdentity.GetCurrent();using var process=Process.GetCurrentProcess();
        if(!identity.IsSystem||process.SessionId!=0)throw new UnauthorizedAccessException();
        foreach(var path in new[]{DeviceConfig.DirectoryPath,Root,KeyPath,Helper,DeviceConfig.InstalledExe})NoLinks(path);
    }
    internal static void NoLinks(string path){
        var full=new FileInfo(Path.GetFullPath(path));
        if(full.Exists&&full.Attributes.HasFlag(FileAttributes.ReparsePoint))throw new UnauthorizedAccessException();
        for(var dir=full.Directory;dir!=null;dir=dir.Parent)if(dir.Exists&&dir.Attributes.HasFlag(FileAttributes.ReparsePoint))throw new UnauthorizedAccessException();
    }
    /// <summary>
    /// Returns without reporting when the job id is invalid or another job is staging or committed.
    /// The reason variable tracks the current step, so a failure reports the stage where it
    /// happened.
    /// </summary>
    internal static async Task StageAsync(JsonElement data,DeviceConfig config,SessionConnection remote,Func<bool> allowed,CancellationToken cancel){
        var job=data.GetProperty("jobId").GetString()??"";if(!UpdatePolicy.JobId(job))return;
        lock(Gate){if(_staging!=null||_committed)return;_staging=job;}
        string reason="verification_failed";
        try{
            RequireSystem();
            if(!allowed()){reason="local_busy";throw new InvalidOperationException();}
            // Refuses to start when the previous job has not finished, has not been reported yet,
            // or is this same job.
            var old=Journal();if(old!=null&&(!Terminal(old.Phase)||!old.Reported||old.JobId==job))throw new InvalidOperationException();
            byte[] manifest=Convert.FromBase64String(data.GetProperty("manifest").GetString()!);
            byte[] signature=Convert.FromBase64String(data.GetProperty("signature").GetString()!);
            UpdateManifest parsed=UpdatePolicy.Verify(manifest,signature,File.ReadAllText(KeyPath));
            UpdatePolicy.CheckUpgrade(parsed,CurrentVersion);
            var dataSpace=new DriveInfo(Path.GetPathRoot(Root)!);var appSpace=new DriveInfo(Path.GetPathRoot(DeviceConfig.InstalledExe)!);
            // Both drives need three times the binary size plus 64 MiB. A 100 MiB binary, for
            // example, needs 364 MiB free on each.
            long needed=parsed.Size*3+64L*1024*1024;
            if(dataSpace.AvailableFreeSpace<needed||appSpace.AvailableFreeSpace<needed)throw new IOException("Insufficient update space.");
            // Deletes earlier job folders, but only those whose names pass JobId and that are not
            // the journal's job.
            foreach(var stale in Directory.EnumerateDirectories(Root))if(UpdatePolicy.JobId(Path.GetFileName(stale))&&Path.GetFileName(stale)!=old?.JobId){NoLinks(stale);Directory.Delete(stale,true);}
            string folder=JobPath(job);NoLinks(folder);Directory.CreateDirectory(folder);
            await File.WriteAllBytesAsync(Path.Combine(folder,"manifest.json"),manifest,cancel);
            await File.WriteAllBytesAsync(Path.Combine(folder,"manifest.sig"),signature,cancel);
            await remote.SendJsonAsync(new{type="update_result",jobId=job,status="downloading"});
            reason="download_failed";
            // The five-minute limit is linked to the caller's token. HttpClient's own timeout is
            // infinite, so this token alone governs the download.
            using var timeout=CancellationTokenSource.CreateLinkedTokenSource(cancel);timeout.CancelAfter(TimeSpan.FromMinutes(5));
            // Redirects are not followed and cookies are not kept, so the bearer request goes only
            // to the validated server.
            using var handler=new System.Net.Http.HttpClientHandler{AllowAutoRedirect=false,UseCookies=false};
            using var client=new System.Net.Http.HttpClient(handler){Timeout=Timeout.InfiniteTimeSpan};
            using var request=new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get,new Uri(DeviceConfig.ValidateServer(config.Server),"/api/agent-updates/"+job+"/binary"));
            request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",config.Credential);
            using var response=await client.SendAsync(request,System.Net.Http.HttpCompletionOption.ResponseHeadersRead,timeout.Token);
            response.EnsureSuccessStatusCode();
            // A declared length that disagrees with the manifest is rejected early. A missing
            // length is allowed, because the copy loop enforces the size anyway.
            if(response.Content.Headers.ContentLength is {} declared&&declared!=parsed.Size)throw new InvalidDataException();
            string binary=Path.Combine(folder,"candidate.exe");
            using(var input=await response.Content.ReadAsStreamAsync(timeout.Token))using(var output=new FileStream(binary,FileMode.CreateNew,FileAccess.Write,FileShare.None)){
                var buffer=new byte[1048576];long total=0;int read;
                // Stops as soon as the bytes read exceed the manifest size. After the loop, the
                // total must match exactly. CreateNew fails if candidate.exe already exists.
                while((read=await input.ReadAsync(buffer,timeout.Token))!=0){total+=read;if(total>parsed.Size)throw new InvalidDataException();await output.WriteAsync(buffer.AsMemory(0,read),timeout.Token);}
                output.Flush(true);if(total!=parsed.Size)throw new InvalidDataException();
            }
            reason="verification_failed";
            UpdatePolicy.CheckFile(parsed,binary);
            // Drops any "+" suffix before comparing, so "1.4.2+abc" compares as "1.4.2".
            if(FileVersionInfo.GetVersionInfo(binary).ProductVersion?.Split('+')[0]!=parsed.Version)throw new InvalidDataException();
            // Checked again because the download can take minutes.
            if(!allowed()){reason="local_busy";throw new InvalidOperationException();}
            lock(Gate)Write(JournalPath,new UpdateJournal(job,"staged",parsed.Version,CurrentVersion,""));
            await remote.SendJsonAsync(new{type="update_result",jobId=job,status="staged"});
        }catch{
            try{await remote.SendJsonAsync(new{type="update_result",jobId=job,status="failed",reason});}catch{}
            lock(Gate){if(Journal()?.JobId==job)Write(JournalPath,Journal()! with{Phase="failed",Reason=reason});_staging=null;}
        }
    }
    /// <summary>
    /// Returns the helper's process id, or null. The expiry must be in the future and no more than
    /// 61 seconds ahead: with now at 1000, 1030 passes and 1062 fails. RequireSystem throws instead
    /// of returning null.
    /// </summary>
    internal static int? Commit(JsonElement data,Func<bool> allowed){
        lock(Gate){
            var journal=Journal();double now=DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            double expires=data.GetProperty("expires").GetDouble();
            if(journal==null||journal.JobId!=_staging||journal.JobId!=data.GetProperty("jobId").GetString()||journal.Phase!="staged"||!double.IsFinite(expires)||expires<=now||expires>now+61||!allowed())return null;
            RequireSystem();_committed=true;
            // If the launch fails, both flags are reset and the journal records install_failed, so
            // a new job can stage.
            try{return Launch("--apply-update",journal.JobId);}catch{_committed=false;_staging=null;Write(JournalPath,journal with{Phase="failed",Reason="install_failed"});return null;}
        }
    }
    /// <summary>
    /// Applies only before commit, and only to a staged journal for this id.
    /// </summary>
    internal static void Abort(string id){lock(Gate){var j=Journal();if(!_committed&&j!=null&&j.JobId==id&&j.Phase=="staged"){Write(JournalPath,j with{Phase="failed",Reason="local_busy"});_staging=null;}}}
    /// <summary>
    /// ArgumentList passes each argument without manual quoting. The method returns the process id
    /// without waiting for the helper to exit.
    /// </summary>
    internal static int Launch(string mode,string? id=null){
        var info=new ProcessStartInfo(Helper){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=Root};info.ArgumentList.Add(mode);if(id!=null)info.ArgumentList.Add(id);
        using var process=Process.Start(info)??throw new IOException();return process.Id;
    }
    /// <summary>
    /// During installing or rolling_back, the first acknowledgement starts a clock. Each
    /// acknowledgement at least 30000 ms later rewrites health.json with the version, process id
    /// and time. Exceptions are swallowed.
    /// </summary>
    internal static void Acknowledged(){lock(Gate){try{if(Journal() is not {Phase:"installing" or "rolling_back"})return;if(_firstAck==0)_firstAck=Environment.TickCount64;if(unchecked(Environment.TickCount64-_firstAck)<30000)return;Write(Path.Combine(Root,"health.json"),new UpdateHealth(CurrentVersion,Environment.ProcessId,DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));}catch{}}}
    /// <summary>
    /// Resetting the clock means the 30 seconds start over after each reconnection.
    /// </summary>
    internal static void Disconnected(){lock(Gate)_firstAck=0;}
    /// <summary>
    /// Reads the journal under the lock, but sends outside it, since await is not allowed inside a
    /// lock. A journal that cannot be read skips the report.
    /// </summary>
    internal static async Task ReportAsync(SessionConnection remote){UpdateJournal? j;lock(Gate){try{j=Journal();}catch{return;}}if(j!=null&&Terminal(j.Phase)&&!j.Reported)await remote.SendJsonAsync(new{type="update_result",jobId=j.JobId,status=j.Phase,reason=j.Reason});}
    /// <summary>
    /// Marks the result as reported and clears both flags, which unblocks the next StageAsync.
    /// </summary>
    internal static void Reported(string id){lock(Gate){var j=Journal();if(j!=null&&j.JobId==id&&Terminal(j.Phase)){Write(JournalPath,j with{Reported=true});_staging=null;_committed=false;}}}
}
