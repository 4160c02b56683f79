// Stands in for ArcGIS.Desktop.Core and ArcGIS.Desktop.Core.Geoprocessing (ArcGIS Pro SDK):
// the current project's folders and the geoprocessing tool calls of part 006, all needing Pro.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ArcGIS.Desktop.Framework.Threading.Tasks;

namespace ArcGIS.Desktop.Core
{
    /// <summary>
    /// Every property here and every Geoprocessing method below throws the NotSupportedException
    /// from ProHost.Absent. ArcGIS Pro instead gives the open project's folder paths and runs the
    /// tools.
    /// </summary>
    public class Project
    {
        public static Project Current => throw ProHost.Absent;
        public string HomeFolderPath => throw ProHost.Absent;
        public string DefaultGeodatabasePath => throw ProHost.Absent;
    }
}

namespace ArcGIS.Desktop.Core.Geoprocessing
{
    [Flags]
    public enum GPExecuteToolFlags
    {
        AddOutputsToMap = 1,
        AddToHistory = 2,
        RefreshProjectItems = 4,
        GPThread = 8,
        SynchronousValidate = 16
    }

    public enum GPMessageBoxStyle { Default, Error }

    public interface IGPMessage { }

    public interface IGPResult
    {
        bool IsFailed { get; }
        IEnumerable<IGPMessage> Messages { get; }
    }

    public delegate void GPToolExecuteEventHandler(string eventName, object o);

    public static class Geoprocessing
    {
        public static IReadOnlyList<string> MakeValueArray(params object[] args) => throw ProHost.Absent;

        public static IReadOnlyList<KeyValuePair<string, string>> MakeEnvironmentArray(bool overwriteoutput = false) => throw ProHost.Absent;

        public static Task<IGPResult> ExecuteToolAsync(string toolPath, IEnumerable<string> values, IEnumerable<KeyValuePair<string, string>> environments,
            CancelableProgressor progressor, GPExecuteToolFlags flags) => throw ProHost.Absent;

        public static Task<IGPResult> ExecuteToolAsync(string toolPath, IEnumerable<string> values, IEnumerable<KeyValuePair<string, string>> environments,
            CancellationToken? cancellationToken, GPToolExecuteEventHandler callback, GPExecuteToolFlags flags) => throw ProHost.Absent;

        public static void ShowMessageBox(IEnumerable<IGPMessage> messages, string content, GPMessageBoxStyle style) => throw ProHost.Absent;
    }
}
