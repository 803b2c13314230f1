/*
 * Limits how many log files are kept on the server. At start it reads the -logFile argument and
 * the log file limit. If a path is given, it deletes files in that path's directory that share its
 * extension, except for the newest ones up to the limit by creation time.
 */
using MasterServerToolkit.MasterServer;
using System;
using System.IO;
using System.Linq;
using UnityEngine;

public class ServerLogger : MonoBehaviour
{
    private const string _logStart = "[ServerLogger]";
    private string _savePath;
    private int _maxLogFiles;

    #region Unity Event Functions

    private void Start()
    {
        _savePath = Mst.Args.AsString("-logFile", "");
        Console.WriteLine($"[ServerLogger] Logs save path is: {_savePath}");
        _maxLogFiles = Mst.Args.LogFilesLimit;
        Console.WriteLine($"{_logStart} Log files limit is: {_maxLogFiles}");

        if (!string.IsNullOrEmpty(_savePath))
        {
            RemoveExcessLogs();
        }
    }

    #endregion

    private void RemoveExcessLogs()
    {
        try
        {
            FileInfo info = new FileInfo(_savePath);
            // The extension match ignores case, and files are ranked newest first by creation
            // time. For example, a limit of 3 with five ".log" files deletes the two oldest. A
            // limit of 0 deletes every matching file.
            var oldLogs = info.Directory.GetFiles().Where(x => string.Equals(x.Extension, info.Extension, StringComparison.OrdinalIgnoreCase)).OrderByDescending(x => x.CreationTime).Skip(_maxLogFiles);
            foreach (var oldLogFile in oldLogs)
            {
                Console.WriteLine($"{_logStart} File {oldLogFile.Name} is too old. Creation time: {oldLogFile.CreationTime}; Deleting it!");
                oldLogFile.Delete();
            }
        }
        catch (Exception ex)
        {
            // Any failure, such as a missing directory or a locked file, is written to the console
            // and not rethrown. Startup continues and the remaining files are left as they are.
            Console.WriteLine($"[ServerLogger] catched an exception in RemoveExcessLogs method.");
            Console.WriteLine($"[ServerLogger] Msg: {ex.Message}; StackTrace: {ex.StackTrace}; Source: {ex.Source}");
        }
    }
}
