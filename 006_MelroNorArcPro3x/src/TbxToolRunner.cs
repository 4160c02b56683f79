/*
 * Runs the CreateCogRasterLayer tool from the RasterAnalytics toolbox stored in a Toolboxes folder
 * beside the add-in assembly, with a cancelable progress dialog shown meanwhile. Outputs are added
 * to the map and history, existing outputs may be overwritten, and a failure is shown with the
 * tool's geoprocessing messages. The returned bool is true when the tool did not fail.
 */
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Catalog;
using ArcGIS.Desktop.Core.Geoprocessing;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using System.Threading.Tasks;
using ArcGIS.Desktop.Framework.Contracts;
using System.IO;
using System.Reflection;
using Utilities = ArcGIS.Desktop.Core.Geoprocessing.Geoprocessing;

namespace MelroNor
{
    internal class TbxToolRunner
    {
        public static async Task<bool> RunTbxTool(string[] toolParams)
        {  
            var progDlg = new ProgressDialog("Running Raster Analytics", "Cancel", false);
            progDlg.Show();
            
            string assemblyfolderpath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string fullToolPath = Path.Combine(assemblyfolderpath, @"Toolboxes\RasterAnalytics.atbx\CreateCogRasterLayer");
            // toolParams must hold at least ten entries in the tool's parameter order; indices 0
            // to 9 are passed positionally, extra entries are ignored, and a shorter array throws
            // IndexOutOfRangeException before the tool starts.
            var parameters = Utilities.MakeValueArray(toolParams[0], toolParams[1], toolParams[2], toolParams[3], toolParams[4], toolParams[5], toolParams[6], toolParams[7], toolParams[8], toolParams[9]);
            
            var executeFlags = GPExecuteToolFlags.RefreshProjectItems | GPExecuteToolFlags.GPThread| GPExecuteToolFlags.AddOutputsToMap | GPExecuteToolFlags.AddToHistory;
            
            // Overwrite output lets a rerun replace an existing output of the same name instead of
            // failing.
            var environment = Utilities.MakeEnvironmentArray(overwriteoutput: true);
            //Make the async call to execute the tool, wrapped in QueuedTask.Run so that we can wait for it.
            IGPResult gpResult = await QueuedTask.Run(() =>
            Utilities.ExecuteToolAsync(fullToolPath, parameters, environment,
                             new CancelableProgressorSource(progDlg).Progressor, executeFlags));

            progDlg.Hide();

            // Inside this branch IsFailed is true, so the message box style is always Error.
            if (gpResult.IsFailed)
            {
                Utilities.ShowMessageBox(gpResult.Messages, "GP Messages",
                    gpResult.IsFailed ? GPMessageBoxStyle.Error : GPMessageBoxStyle.Default);
            }

            return !gpResult.IsFailed;
        }
    }
}
