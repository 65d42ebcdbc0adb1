using System;

namespace iolib
{
    /// <summary>
    /// A measurement was asked for while no phones are connected.
    /// </summary>
    public class BioInductorException : Exception
    {
    }
}
