/*
 * Checks whether a WASAPI render endpoint accepts exclusive-mode output for a requested sample
 * rate, channel count and bit depth, and falls back to other formats when it does not. Run gets
 * the endpoint through AcquireDevice, reads its stored format with GetEndpointFormat and builds an
 * ordered, staged candidate list with BuildCandidates. It then tries every candidate with every
 * buffer size until one initializes. The first success prints a SUCCESS line with the stage, the
 * buffer length and the marshalled format in base64; otherwise a FAILED line is printed.
 * Diagnostics go to stderr through Log, so stdout carries only result lines.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;

class Program
{
    // Global candidate sample rates for exploration
    private static readonly int[] CommonSampleRates = new[] { 44100, 48000, 88200, 96000, 176400, 192000 };
    /// <summary>
    /// Buffer lengths in milliseconds, tried in this order for each candidate, so 200 is tried
    /// first; the one that works is reported in the SUCCESS line.
    /// </summary>
    private static readonly int[] BufferSizes = new[] { 200, 150, 100, 50, 300, 500 };

    /// <summary>
    /// Returns the process exit code; warm mode returns 0 once input ends, whatever the individual
    /// requests produced.
    /// </summary>
    static int Main(string[] args)
    {
        // Warm-path mode: keep process + COM alive across requests.
        //   --warm
        // stdin protocol (one request per line, whitespace separated):
        //   <sampleRate> <channels> <bits> <deviceId>
        // Special line "EXIT" or end of input ends the process; empty lines are skipped.
        // stdout: "SUCCESS <stage> <bufferMs> <waveFormatBase64>" or "FAILED <reason>"
        if (args.Length >= 1 && args[0] == "--warm")
        {
            Log("warm_mode_entry");
            string? cmdLine;
            while ((cmdLine = Console.In.ReadLine()) != null)
            {
                cmdLine = cmdLine.Trim();
                if (cmdLine.Length == 0) continue;
                if (cmdLine == "EXIT") break;
                // RemoveEmptyEntries lets several spaces in a row separate tokens, so "48000  2
                // 24" still parses.
                string[] parts = cmdLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 3 ||
                    !int.TryParse(parts[0], out int rate) ||
                    !int.TryParse(parts[1], out int ch) ||
                    !int.TryParse(parts[2], out int bits))
                {
                    Console.WriteLine("FAILED ARGS");
                    Console.Out.Flush();
                    continue;
                }
                // The device token is optional, and "-" also selects the default endpoint, so
                // "48000 2 24 -" and "48000 2 24" behave the same.
                string devId = parts.Length >= 4 ? parts[3] : "";
                if (devId == "-") devId = "";
                Log($"warm_request_start sr={rate} ch={ch} bits={bits}");
                // Run's exit code is dropped here because the client reads the result from stdout;
                // the flush makes the line visible at once to a client waiting on the pipe.
                Run(rate, ch, bits, devId);
                Console.Out.Flush();
                Log("warm_request_done");
            }
            Log("warm_mode_exit");
            return 0;
        }

        // One-shot mode takes the same four values from the command line, for example "44100 2
        // 16", and prints a single result line.
        if (args.Length < 3 || !int.TryParse(args[0], out int reqSampleRate) || !int.TryParse(args[1], out int reqChannels) || !int.TryParse(args[2], out int reqBits))
        {
            Console.WriteLine("FAILED ARGS");
            return 1;
        }
        // Unlike warm mode, "-" is passed to AcquireDevice as it stands.
        string reqDeviceId = args.Length >= 4 ? args[3] : "";

        return Run(reqSampleRate, reqChannels, reqBits, reqDeviceId);
    }

    /// <summary>execute single preflight request; returns exit code (0/1)</summary>
    private static int Run(int reqSampleRate, int reqChannels, int reqBits, string reqDeviceId)
    {
        Log($"Start rate={reqSampleRate} ch={reqChannels} bits={reqBits} devId={(string.IsNullOrEmpty(reqDeviceId) ? "(default)" : reqDeviceId)}");

        // Both are declared outside the try so that the finally block disposes whichever handles
        // are current, including ones replaced after device invalidation.
        MMDeviceEnumerator? enumerator = null;
        MMDevice? device = null;
        try
        {
            (enumerator, device) = AcquireDevice(reqDeviceId);
            Log("Device name='" + device.FriendlyName + "' id=" + device.ID);

            // A null result removes stages 2 and 4 from the candidate list.
            WaveFormat? deviceFormat = GetEndpointFormat(device);
            Log("DeviceFormat(PKEY) " + FormatDescribe(deviceFormat));
            // The mix format is only logged here, so a failure to read it must not abort the
            // probe.
            try
            {
                Log("MixFormat " + FormatDescribe(device.AudioClient.MixFormat));
            }
            catch (Exception ex)
            {
                Log("MixFormat err=" + ex.Message);
            }

            var candidates = BuildCandidates(reqSampleRate, reqChannels, reqBits, device, deviceFormat);
            Log($"Candidates count={candidates.Count}");
            int refreshCount = 0;

            // The whole candidate list is walked twice, with a 500 ms pause before the second
            // pass, giving the device time to settle.
            for (int pass = 0; pass < 2; pass++)
            {
                if (pass > 0)
                {
                    Log("Retry after 500ms");
                    System.Threading.Thread.Sleep(500);
                }

                foreach (var (format, stage) in candidates)
                {
                    foreach (int bufferMs in BufferSizes)
                    {
                        WasapiOut? wasapiOut = null;
                        try
                        {
                            Log($"Try stage={stage} buf={bufferMs}ms {FormatDescribe(format)}");
                            // An unsupported format makes Init throw. On success the output is
                            // disposed at once, because only acceptance is being tested and
                            // nothing is played.
                            wasapiOut = new WasapiOut(device, AudioClientShareMode.Exclusive, false, bufferMs);
                            wasapiOut.Init(new SilenceProvider(format));
                            wasapiOut.Dispose();
                            wasapiOut = null;
                            Log($"OK stage={stage} buf={bufferMs}ms {FormatDescribe(format)}");
                            // Example output: "SUCCESS 1 200 <base64>" for the first stage-1
                            // candidate with a 200 ms buffer.
                            Console.WriteLine($"SUCCESS {stage} {bufferMs} {ToBase64WaveFormat(format)}");
                            return 0;
                        }
                        catch (Exception ex)
                        {
                            Log($"Fail stage={stage} buf={bufferMs}ms hr=0x{ex.HResult:X8} msg={ex.Message}");
                            try { wasapiOut?.Dispose(); } catch { }

                            // Handle device invalidated (USB mode change): refresh device handle and continue.
                            if (ex is COMException cex && cex.HResult == AudioClientErrorCode.DeviceInvalidated)
                            {
                                try { device.Dispose(); } catch { }
                                try { enumerator.Dispose(); } catch { }
                                (enumerator, device) = AcquireDevice(reqDeviceId);
                                refreshCount++;
                                Log($"DEVICE_INVALIDATED → re-acquired device (refresh#{refreshCount}) id={device.ID}");
                            }
                        }
                    }
                }
            }

            // This is reached only after both passes fail every candidate and buffer pair.
            Log($"All candidates exhausted (refresh={refreshCount})");
            Console.WriteLine("FAILED NONE");
            return 1;
        }
        catch (Exception ex)
        {
            // Failures outside the per-attempt catch, such as the first device acquisition, end
            // the request with the exception message.
            Log("Fatal " + ex.GetType().Name + " " + ex.Message);
            Console.WriteLine("FAILED " + ex.Message);
            return 1;
        }
        finally
        {
            try { device?.Dispose(); } catch { }
            try { enumerator?.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// A device ID that cannot be opened silently falls back to the default multimedia render
    /// endpoint. The caller owns both returned objects and must dispose them.
    /// </summary>
    internal static (MMDeviceEnumerator enumerator, MMDevice device) AcquireDevice(string devId)
    {
        var enumerator = new MMDeviceEnumerator();
        MMDevice device;
        if (!string.IsNullOrEmpty(devId))
        {
            try
            {
                device = enumerator.GetDevice(devId);
            }
            catch
            {
                device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            }
        }
        else
        {
            device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        }
        return (enumerator, device);
    }

    internal static void Log(string msg)
    {
        // The "LOG " prefix goes to stderr so that stdout holds only the SUCCESS and FAILED
        // protocol lines.
        Console.Error.WriteLine("LOG " + msg);
    }

    /// <summary>
    /// Builds a one-line description for logging. The WaveFormat is marshalled to raw bytes so that
    /// the WAVEFORMATEXTENSIBLE fields the base type does not expose can be read.
    /// </summary>
    internal static string FormatDescribe(WaveFormat? fmt)
    {
        if (fmt == null) return "(null)";
        string basic = $"enc={fmt.Encoding} rate={fmt.SampleRate} ch={fmt.Channels} bits={fmt.BitsPerSample} blockAlign={fmt.BlockAlign} avgBps={fmt.AverageBytesPerSecond} extraSize={fmt.ExtraSize}";
        // Extract WAVEFORMATEXTENSIBLE details if present (validBits, channelMask, subFormat GUID)
        try
        {
            int sz = Marshal.SizeOf(fmt);
            IntPtr ptr = Marshal.AllocHGlobal(sz);
            try
            {
                Marshal.StructureToPtr(fmt, ptr, false);
                byte[] raw = new byte[sz];
                Marshal.Copy(ptr, raw, 0, sz);
                // WAVEFORMATEX: formatTag(2)+channels(2)+samplesPerSec(4)+avgBytes(4)+blockAlign(2)+bitsPerSample(2) = 16 bytes; cbSize at offset 16..17
                int cbSize = raw.Length >= 18 ? BitConverter.ToInt16(raw, 16) : 0;
                // A plain format has cbSize 0, so only the basic fields are printed. An extensible
                // format declares at least 22 extra bytes, giving a 40-byte structure.
                if (cbSize >= 22 && raw.Length >= 40)
                {
                    // WAVEFORMATEXTENSIBLE: extra at offset 18..  wValidBitsPerSample(2), dwChannelMask(4), SubFormat GUID(16)
                    int validBits = BitConverter.ToInt16(raw, 18);
                    uint channelMask = BitConverter.ToUInt32(raw, 20);
                    byte[] subGuid = new byte[16];
                    Array.Copy(raw, 24, subGuid, 0, 16);
                    Guid subFormatGuid = new Guid(subGuid);
                    basic += $" validBits={validBits} chMask=0x{channelMask:X} subformat={subFormatGuid}";
                }
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }
        catch (Exception ex)
        {
            // Marshalling errors are appended to the text rather than thrown, because this method
            // only feeds log lines.
            basic += " (describeErr=" + ex.Message + ")";
        }
        return basic;
    }

    /// <summary>
    /// Returns null when the property is missing, is not a byte array, or cannot be parsed; any
    /// exception is swallowed for the same result.
    /// </summary>
    internal static WaveFormat? GetEndpointFormat(MMDevice device)
    {
        try
        {
            // The endpoint's device format, read off its property store as a WAVEFORMATEX blob.
            var propValue = device.Properties[PropertyKeys.PKEY_AudioEngine_DeviceFormat];
            byte[]? blob = propValue.Value as byte[];
            if (blob != null)
            {
                // The blob is pinned so that MarshalFromPtr reads from an address the garbage
                // collector cannot move.
                GCHandle handle = GCHandle.Alloc(blob, GCHandleType.Pinned);
                try { return WaveFormat.MarshalFromPtr(handle.AddrOfPinnedObject()); }
                finally { handle.Free(); }
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Returns seven formats for one rate in this order: PCM at 24, 16 and 32 bits, the same three
    /// as WaveFormatExtensible, then IEEE float.
    /// </summary>
    internal static List<WaveFormat> BuildSampleFormatVariants(int sampleRate, int channels)
    {
        var list = new List<WaveFormat>();
        foreach (int bits in new[] { 24, 16, 32 })
        {
            list.Add(new WaveFormat(sampleRate, bits, channels)); // PCM
        }
        foreach (int bits in new[] { 24, 16, 32 })
        {
            list.Add(new WaveFormatExtensible(sampleRate, bits, channels, 0)); // PCM EX
        }
        list.Add(WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels)); // Float
        return list;
    }

    /// <summary>
    /// Builds candidates in trial order, which is not sorted by stage number. Stage 1 is the
    /// requested format, extensible then plain. Stage 2 is the device format when its rate matches
    /// the request. Stage 4 is the device format at a different rate. Stage 3 is the seven variants
    /// at the requested rate, followed by mix-rate variants (stage 5) and common-rate variants
    /// (stage 6). Duplicate formats are not removed.
    /// </summary>
    private static List<(WaveFormat format, int stage)> BuildCandidates(int fileSampleRate, int fileChannels, int fileBits, MMDevice device, WaveFormat? deviceFormat)
    {
        var list = new List<(WaveFormat, int)>();
        var alreadyRates = new HashSet<int>();

        list.Add((new WaveFormatExtensible(fileSampleRate, fileBits, fileChannels, 0), 1));
        list.Add((new WaveFormat(fileSampleRate, fileBits, fileChannels), 1));

        // When this adds stage 2, the device rate equals the requested rate, which is already in
        // alreadyRates, so stage 4 is skipped.
        if (deviceFormat != null && deviceFormat.SampleRate == fileSampleRate)
            list.Add((deviceFormat, 2));

        alreadyRates.Add(fileSampleRate);
        if (deviceFormat != null && alreadyRates.Add(deviceFormat.SampleRate))
        {
            list.Add((deviceFormat, 4));
        }

        // Example: a 44100/2/16 request with device and mix formats at 48000 gives 2 stage-1, 1
        // stage-4 and 7 stage-3 candidates. Stage 5 is skipped because 48000 is already in
        // alreadyRates. Stage 6 adds 28 candidates, 7 for each of the four remaining rates, for 38
        // in total.
        foreach (var variant in BuildSampleFormatVariants(fileSampleRate, fileChannels))
            list.Add((variant, 3));

        try
        {
            // If reading the mix format throws, only stage 5 is lost; stage 6 still runs.
            int mixRate = device.AudioClient.MixFormat.SampleRate;
            if (alreadyRates.Add(mixRate))
            {
                foreach (var variant in BuildSampleFormatVariants(mixRate, fileChannels))
                    list.Add((variant, 5));
            }
        }
        catch { }

        foreach (int sr in CommonSampleRates)
        {
            if (alreadyRates.Add(sr))
            {
                foreach (var variant in BuildSampleFormatVariants(sr, fileChannels))
                    list.Add((variant, 6));
            }
        }

        return list;
    }

    /// <summary>
    /// Serializes the exact in-memory structure, including the extensible tail when it is present,
    /// so the client can rebuild the same format from the base64 text.
    /// </summary>
    internal static string ToBase64WaveFormat(WaveFormat fmt)
    {
        int size = Marshal.SizeOf(fmt);
        IntPtr ptr = Marshal.AllocHGlobal(size);
        try
        {
            Marshal.StructureToPtr(fmt, ptr, false);
            byte[] bytes = new byte[size];
            Marshal.Copy(ptr, bytes, 0, size);
            return Convert.ToBase64String(bytes);
        }
        finally { Marshal.FreeHGlobal(ptr); }
    }
}
