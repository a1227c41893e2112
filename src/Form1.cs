using System;
using System.Management;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Windows.Forms;
using static System.Collections.Specialized.BitVector32;
using System.IO.Compression;
using Microsoft.Win32;
using System.IO.Ports;
using System.Net.Sockets;
using System.Security.Cryptography;
using Microsoft.Web.Administration;
using System.Linq;
using System.Threading.Tasks;

namespace VirusCheck
{
    public partial class Form1 : Form
    {
        public Form1()
        {
            InitializeComponent();
        }

        // Appends a line to the open window's log box; from a worker thread, through the window's
        // own thread. Nothing is written while no window is open.
        public static void WriteLog(string line)
        {
            // The window is looked up on every call, so this static method needs no stored
            // reference. The first open Form1 gets the line.
            Form1 form = System.Windows.Forms.Application.OpenForms.OfType<Form1>().FirstOrDefault();
            if (form == null) return;
            // BeginInvoke queues the call and returns at once, so a worker never waits on the
            // window. The queued call comes back here on the window's thread, where InvokeRequired
            // is false, and appends the line.
            if (form.InvokeRequired) form.BeginInvoke(new Action<string>(WriteLog), line);
            else form.txtLog.AppendText(line + Environment.NewLine);
        }

        // Each job runs on a worker thread: installURLRewrite waits on .Result, which would
        // block the window's own thread for ever.
        private async void btnRemoveIisVirus_Click(object sender, EventArgs e)
        {
            await Task.Run(() => clsIISremoveVirus.FixIisDllsVirus());
        }

        private async void btnInstallUrlRewrite_Click(object sender, EventArgs e)
        {
            // This runs off the window's thread because installURLRewrite blocks on the download's
            // .Result.
            await Task.Run(() => clsURLRewrite.installURLRewrite());
        }

        private async void btnAddTelerikRule_Click(object sender, EventArgs e)
        {
            await Task.Run(() => clsURLRewrite.addTelerikRule());
        }

        private void Form1_Load(object sender, EventArgs e)
        {

        }


    }
}
