/*
 * Declares the operations a token backend offers: list readers, read token details, write a seed,
 * and report supported algorithms.
 */
using System.Collections.Generic;
using System;

namespace OTPTool
{
    internal interface ICommAPI
    {
        string[] ListDevices();
        Dictionary<string, object> ReadTokenInfo(string reader);
        /// <summary>
        /// serialNumber is passed by ref, so an implementation can read it and hand back a new
        /// value.
        /// </summary>
        void BurnSeed(string reader, string hexseed, uint timestep, uint otplen, Algorithm alg, DateTime time, ref string serialNumber);
        Algorithm[] SupportedAlgorithms();
    }
}
