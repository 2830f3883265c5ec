using System;
using System.Collections.Generic;
using System.Threading;

namespace St32SwdFlasher.Engine
{
    /// <summary>One connection to a probe and target, driven by the engine from validation to flashing.</summary>
    internal interface IFlashSession
    {
        string EngineExe { get; }
        bool HasUsableSerial { get; }
        string InterfaceSummary { get; }
        string ChipInfo { get; }
        List<FlashBank> Banks { get; }

        /// <summary>
        /// Returns null when the request is usable, otherwise the message to report; the engine
        /// then stops before probing.
        /// </summary>
        string Validate();
        /// <summary>
        /// allowSerialFallback is true only when at most one probe of the same kind is present.
        /// </summary>
        void Probe(CancellationToken token, bool allowSerialFallback);
        void Flash(FirmwareImage image, Action<int, string> progress, Action<string> log, CancellationToken token);
        /// <summary>
        /// Called only when a run ends stopped; the engine ignores any exception it throws.
        /// </summary>
        void AbortReset();
    }
}
