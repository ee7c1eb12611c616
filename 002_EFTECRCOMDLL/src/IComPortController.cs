/*
 * COM-visible contract for the controller: open and close the serial port, send one framed message
 * awaiting acknowledgement, read validated responses, and discard pending input.
 */
using System;
using System.IO.Ports;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace EFTECRCOMDLL
{
    [Guid("057E300C-5BE5-49DC-8582-4F7BAC8B1BAF")]
    [ComVisible(true)]
    public interface IComPortController
    {
        bool portOpen(String comPort, int comSpd);
        bool portClose();
        bool isPortOpen();
        bool SerialWrite(String data);
        String SerialRead(int reponseTimeout = 60);
        String SerialReadSingle();
        void SerialClearBuffer();

    }
}
