// Stand-in for MSP430BSL, the outside firmware-flashing library (MSP430 bootstrap loader) that
// GeoNetApi's upgrade methods call. No registry serves it and it drives a device over a serial
// port; this plain stand-in reads the firmware image and reports progress without a device.
using System;
using System.IO;

namespace MSP430BSL
{
    /// <summary>
    /// Progress of a firmware upgrade: the percentage done and a status text.
    /// </summary>
    public class FirmwareUpdateStatusEventArgs : EventArgs
    {
        public int Percent { get; }
        public string Status { get; }

        public FirmwareUpdateStatusEventArgs(int percent, string status)
        {
            Percent = percent;
            Status = status;
        }
    }

    /// <summary>
    /// Flashes a firmware file through a COM port. The stand-in reads the file in blocks and
    /// reports each block as written; CancelFlash stops it between blocks.
    /// </summary>
    public class FirmwareFlasher
    {
        private const int BlockSize = 256;

        private readonly string _comPort;
        private readonly string _filePath;
        private readonly EventHandler<FirmwareUpdateStatusEventArgs> _progress;
        private volatile bool _cancelled;

        public FirmwareFlasher(string comPort, string filePath, EventHandler<FirmwareUpdateStatusEventArgs> progress)
        {
            _comPort = comPort;
            _filePath = filePath;
            _progress = progress;
        }

        public void Flash()
        {
            _cancelled = false;
            byte[] image = File.ReadAllBytes(_filePath);
            Report(0, $"Flashing {Path.GetFileName(_filePath)} on {_comPort}");

            for (int written = 0; written < image.Length; written += BlockSize)
            {
                if (_cancelled)
                {
                    Report(written * 100 / image.Length, "Cancelled");
                    return;
                }

                Report(Math.Min(written + BlockSize, image.Length) * 100 / image.Length, "Writing");
            }

            Report(100, "Done");
        }

        public void CancelFlash()
        {
            _cancelled = true;
        }

        private void Report(int percent, string status)
        {
            _progress?.Invoke(this, new FirmwareUpdateStatusEventArgs(percent, status));
        }
    }

    /// <summary>
    /// The library's upgrade window; the stand-in has no user interface.
    /// </summary>
    public class UpgradeDialog
    {
    }

    /// <summary>
    /// Drives an UpgradeDialog.
    /// </summary>
    public class UpgradeDialogViewModel
    {
        public UpgradeDialog Dialog { get; }

        public UpgradeDialogViewModel(UpgradeDialog dialog)
        {
            Dialog = dialog;
        }
    }
}
