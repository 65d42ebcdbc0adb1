/*
 * One activation: the device's index for it and when it happened.
 */
using System;

namespace iolib
{
    public class ActivationInfo
    {
        public int Index { get; set; }
        public DateTime Date { get; set; }
    }
}
