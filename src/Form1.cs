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

namespace VirusCheck
{
    public partial class Form1 : Form
    {
        private void Form1_Load(object sender, EventArgs e)
        {

        }


    }
}
