using System;
using System.IO;
using System.Windows.Forms;

namespace MouseMileage
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // The updater is a copy of this exe that UpdateClient.LaunchInstaller starts with the job file.
            if (args.Length == 2 && args[0] == "--apply-update") return UpdateClient.Apply(args[1]);
            // The design preview draws the bar and the ranking window from the files in the given folder.
            if (args.Length == 2 && args[0] == "--preview")
            {
                string directory = args[1];
                Directory.CreateDirectory(directory);
                using (MileageBar bar = new MileageBar(true, directory))
                {
                    bar.Show();
                    Application.DoEvents();
                    bar.SavePlacementReport(directory);
                    new RecordsForm(new OnlineClient(directory, new DistanceCounter()), true).RenderPreview(Path.Combine(directory, "records.png"));
                    bar.Close();
                }
                return 0;
            }
            // The test-folder mode (--smoke DIR) is the normal bar with its files in DIR, without dialogs or update checks.
            UpdateClient.Cleanup();
            Application.EnableVisualStyles();
            Application.Run(new MileageBar(false, args.Length == 2 && args[0] == "--smoke" ? args[1] : null));
            return 0;
        }
    }
}
