/*
 * Every device class that DeviceFactory returns implements this, whichever protocol it speaks.
 * Callers open the port first and close it last, and call SetAesKey before any encrypted command.
 */
using System;
using System.Collections.Generic;

namespace iolib
{
    /// <summary>
    /// A device on a serial port, whatever protocol it speaks.
    /// </summary>
    public interface ICyvotroDevice
    {
        bool IsMedical { get; }
        DeviceDescription Description { get; }

        void Open();
        bool IsConnected();
        void Close();

        byte SetAesKey(byte[] key, byte[] defaultSalt, byte[] salt);

        string GetSerial();
        string GetVersion();
        DeviceStatus GetStatus();
        Version GetProtocolVersion();

        bool Activate(string activationCode);
        IEnumerable<ActivationInfo> GetActivationInfo();
        bool Block(bool block, string unblockCode);

        DateTime GetSystemTime();
        bool SetSystemTime(DateTime time);

        bool InitCodes(string serial, string[] activationCodes, string unblockCode);
        void InitUrmium();
        void FinishUrmium();
        bool MemoryClean();

        void ShowBioInductorForm();
        /// <summary>
        /// The tests expect BioInductorException, after the form is shown, when no phones are
        /// connected, and InvalidOperationException outside a session.
        /// </summary>
        byte WriteMeasureCommand();

        void Write(byte[] buffer);
    }
}
