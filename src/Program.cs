using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace BrateNex {
    static class Program {
        // The iProg folder is the first argument, else the updater's own folder.
        [STAThread]
        static void Main(string[] args) {
            string folder=args.Length>0?args[0]:AppDomain.CurrentDomain.BaseDirectory;
            Application.EnableVisualStyles();
            using(var form=new UpdateForm(folder))
                if(form.ShowDialog()==DialogResult.OK)Process.Start(new ProcessStartInfo(Path.Combine(folder,"iProg.exe")){WorkingDirectory=folder});
        }
    }
}
