/*
 * Captures microphone audio for the live dialog and turns it into transcription requests in three
 * ways: when a push-to-talk session ends, when an armed open mic hears speech, and when hands-free
 * voice activity detection (VAD) closes an utterance. TickProximityOpenMic picks a talk target
 * with FindNearestInFrontTalkablePed or FindInCarTalkTarget and starts recording. OnWhisperAudio
 * then cleans each PCM buffer in place with AmplifyAndCleanBuffer and sends it to exactly one
 * consumer: OpenMicOnsetCheck while arming, ProcessHandsfreeVad while hands-free, or the WAV
 * writer otherwise. An onset sets openMicOnsetFired, and the next tick uses it to start hands-free
 * with that ped. Finished utterances go to TranscribeWithWhisper on a background task, or are held
 * as a single pending flush while a turn is in progress. The VAD and pending-flush fields are
 * changed under vadLock, and watchdog callbacks act only if currentSessionId still matches.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using GTA;
using GTA.Math;
using NAudio.Wave;
using NAudio.Utils;

namespace RaldaLia
{
    internal static partial class PremiumLiveDialog
    {
        /// <summary>
        /// Ends the current mic session. If a Whisper recording is running, it stops capture,
        /// finalizes the WAV writer so the buffer holds a complete file, and sends large-enough
        /// audio to TranscribeWithWhisper on a background task. Otherwise it stops the recognizer.
        /// Each UI and device call has its own try/catch, so one failing step does not skip the
        /// later ones.
        /// </summary>
        private static void StopMicSession()
        {
            // Cleared first, because TickProximityOpenMic refuses to arm while listening is true.
            listening = false;
            try
            {
                // Clears any subtitle on screen by showing an empty one for 1 ms.
                UI.ShowSubtitle("", 1);
            }
            catch
            {
            }

            if (whisperRecording && waveIn != null)
            {
                whisperRecording = false;
                try
                {
                    waveIn.StopRecording();
                }
                catch
                {
                }

                // Stays null if finalizing throws, which sends control to the "no audio" branch
                // below.
                byte[] wavBytes = null;
                try
                {
                    if (whisperWavWriter != null)
                    {
                        // Flushing and disposing the writer completes the WAV data before the
                        // buffer is read, so the bytes sent on form a whole file.
                        whisperWavWriter.Flush();
                        whisperWavWriter.Dispose();
                        whisperWavWriter = null;
                    }
                    if (whisperAudioBuffer != null)
                    {
                        wavBytes = whisperAudioBuffer.ToArray();
                        whisperAudioBuffer.Dispose();
                        whisperAudioBuffer = null;
                    }
                }
                catch
                {
                }

                // Anything under 8192 bytes, header included, counts as no capture: the user is
                // told and nothing is transcribed.
                if (wavBytes == null || wavBytes.Length < 8192)
                {
                    try
                    {
                        UI.Notify("~o~Live Dialog:~s~ no audio captured (mic muted?)");
                    }
                    catch
                    {
                    }
                }
                else
                {
                    // Target and session id are read here, before Task.Run, so the background work
                    // uses the values from the moment the session stopped even if these fields
                    // change later.
                    GTA.Ped targetForRequest = currentTalkTarget;
                    int mySessionId = currentSessionId;
                    try
                    {
                        // Shows a 20000 ms "transcribing" subtitle and never waits for the task;
                        // the task is fire-and-forget.
                        UI.ShowSubtitle("~b~Whisper transcribing...~s~", 20000);
                    }
                    catch
                    {
                    }
                    byte[] wavBytesCopy = wavBytes;
                    Task.Run(() => TranscribeWithWhisper(wavBytesCopy, targetForRequest, mySessionId));
                }
            }
            else
            {
                try
                {
                    recognizer.RecognizeAsyncStop();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Runs the open-mic arming logic once per call. It checks, in order: the feature is
        /// enabled and the device exists, the PTT mode is hands-free, no listening or dictation is
        /// active, and no conversation is active. If any check fails, it disarms and returns.
        /// Otherwise it either uses an onset that has already fired, or picks a candidate ped and
        /// starts arming. Any exception is swallowed, so one bad tick leaves the state as it was.
        /// </summary>
        private static void TickProximityOpenMic()
        {
            try
            {
                if (!(OpenMicEnabled && speechInitialized) || waveIn == null)
                {
                    if (openMicArming) StopOpenMicArming();
                    return;
                }
                // A null PttMode is treated as "handsfree". The comparison ignores case, so
                // "HandsFree" also passes.
                if ((PttMode ?? "handsfree").ToLowerInvariant() != "handsfree")
                {
                    if (openMicArming) StopOpenMicArming();
                    return;
                }
                if (listening || dictationActive)
                {
                    if (openMicArming) StopOpenMicArming();
                    return;
                }
                if (IsConversationActive())
                {
                    if (openMicArming) StopOpenMicArming();
                    return;
                }

                // OpenMicOnsetCheck sets this flag from the audio path, and hands-free is started
                // here. The target is copied first because StopOpenMicArming sets openMicTarget to
                // null.
                if (openMicOnsetFired)
                {
                    openMicOnsetFired = false;
                    GTA.Ped target = openMicTarget;
                    StopOpenMicArming();
                    if (target != null && target.Exists() && !target.IsDead)
                    {
                        // Records the handle and time for the throttle below, so the same ped is
                        // not re-armed within TALK_ANIM_THROTTLE_MS of being engaged.
                        openMicLastEngageHandle = target.Handle;
                        openMicLastEngageAtMs = Environment.TickCount;
                        try
                        {
                            // Resets the audio timestamp before hands-free starts. OnWhisperAudio
                            // sets it again to TickCount on every buffer.
                            lastMicAudioMs = 0;
                        }
                        catch
                        {
                        }
                        try
                        {
                            TryStartHandsfreeWithPed(target);
                        }
                        catch
                        {
                        }
                    }
                    return;
                }

                bool inVehicle = false;
                try
                {
                    // Comparing with == true makes any null in the chain count as "not in a
                    // vehicle".
                    inVehicle = LSL.player?.Character?.IsInVehicle() == true;
                }
                catch
                {
                }

                // In a vehicle the in-car rules apply, with seated occupants and a different
                // facing threshold; on foot the nearest ped in front is used.
                GTA.Ped candidate = inVehicle ? FindInCarTalkTarget() : FindNearestInFrontTalkablePed();
                if (candidate != null)
                {
                    int handle = candidate.Handle;
                    // Subtracting one TickCount from another still gives the right interval when
                    // the counter wraps. Example: engaged at 10000 ms with a throttle of T ms; a
                    // tick at 10000 + T - 1 is still suppressed and disarms.
                    if (handle == openMicLastEngageHandle && Environment.TickCount - openMicLastEngageAtMs < TALK_ANIM_THROTTLE_MS)
                    {
                        if (openMicArming) StopOpenMicArming();
                        return;
                    }
                    // The target is updated on every tick, even while already armed, so an onset
                    // engages whichever ped is the candidate at that moment.
                    openMicTarget = candidate;
                    // Recording starts only when arming begins. The onset counters are reset so
                    // loud buffers from before arming do not count.
                    if (!openMicArming)
                    {
                        try
                        {
                            // The whisperRecording check keeps StartRecording from being called
                            // while the flag already says capture is running.
                            if (!whisperRecording && waveIn != null)
                            {
                                waveIn.StartRecording();
                                whisperRecording = true;
                            }
                        }
                        catch
                        {
                        }
                        openMicArming = true;
                        openMicOnsetConsecutive = 0;
                        openMicOnsetFired = false;
                    }
                }
                else if (openMicArming)
                {
                    StopOpenMicArming();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Computes the RMS of a 16-bit little-endian PCM buffer and counts how many buffers in a
        /// row reach OpenMicOnsetRms. When the count reaches OpenMicOnsetFrames, it sets
        /// openMicOnsetFired and resets the count. Any quiet buffer resets the count, so an onset
        /// needs an unbroken run. Example with 3 frames: loud, loud, quiet, loud leaves the count
        /// at 1; three loud buffers in a row fire.
        /// </summary>
        private static void OpenMicOnsetCheck(byte[] buffer, int bytesRecorded)
        {
            try
            {
                int samples = bytesRecorded / 2;
                if (samples <= 0) return;
                double sumSquares = 0d;
                // The i + 1 < bytesRecorded test skips a trailing odd byte, which matches samples
                // = bytesRecorded / 2.
                for (int i = 0; i + 1 < bytesRecorded; i += 2)
                {
                    // Joins the low and high bytes and casts to short to keep the sign. Example:
                    // bytes 0x00, 0x80 give -32768.
                    short sample = (short)(buffer[i] | buffer[i + 1] << 8);
                    sumSquares += (double)sample * sample;
                }
                double rms = Math.Sqrt(sumSquares / samples);
                // A multi-sample RMS is used rather than a single peak, so a brief click is less
                // likely to reach the threshold.
                if (rms >= OpenMicOnsetRms)
                {
                    openMicOnsetConsecutive++;
                    if (openMicOnsetConsecutive >= OpenMicOnsetFrames)
                    {
                        openMicOnsetConsecutive = 0;
                        openMicOnsetFired = true;
                    }
                }
                else
                {
                    openMicOnsetConsecutive = 0;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Stops capture only when hands-free is not active, because hands-free uses the same
        /// waveIn. The arming fields are reset in every case, even if stopping throws.
        /// </summary>
        private static void StopOpenMicArming()
        {
            try
            {
                if (!handsfreeActive)
                {
                    try
                    {
                        if (whisperRecording && waveIn != null) waveIn.StopRecording();
                    }
                    catch
                    {
                    }
                    whisperRecording = false;
                }
            }
            catch
            {
            }
            openMicArming = false;
            openMicOnsetConsecutive = 0;
            openMicOnsetFired = false;
            openMicTarget = null;
        }

        /// <summary>
        /// Returns the closest living, human, non-police ped (other than the player) that is in
        /// range and in front of the camera, or null. Peds in vehicles get OpenMicCarPedRangeM and
        /// peds on foot get OpenMicDistanceM. A ped counts as in front when the dot product of the
        /// unit direction to it with the look direction is at least OpenMicFacingDot. Any failure
        /// gives null.
        /// </summary>
        private static GTA.Ped FindNearestInFrontTalkablePed()
        {
            try
            {
                GTA.Ped playerPed = LSL.player?.Character;
                if (playerPed == null || !playerPed.Exists()) return null;
                Vector3 playerPos = playerPed.Position;

                Vector3 lookDir;
                try
                {
                    // Turns the camera rotation from degrees (X = pitch, Z = yaw) into a unit look
                    // vector. Yaw 0 points along +Y, yaw 90 along -X, and pitch 0 keeps it
                    // horizontal. If reading the camera throws, the ped's forward vector is used
                    // instead.
                    Vector3 camRot = GameplayCamera.Rotation;
                    float pitch = (float)(camRot.X * Math.PI / 180d);
                    float yaw = (float)(camRot.Z * Math.PI / 180d);
                    float cosPitch = (float)Math.Cos(pitch);
                    lookDir = new Vector3(-(float)Math.Sin(yaw) * cosPitch, (float)Math.Cos(yaw) * cosPitch, (float)Math.Sin(pitch));
                }
                catch
                {
                    lookDir = playerPed.ForwardVector;
                }

                int playerHandle = playerPed.Handle;
                GTA.Ped best = null;
                // The world query uses the larger of the two ranges so that both kinds of ped are
                // found; each ped is then checked against its own range.
                float searchRange = (float)Math.Max(OpenMicDistanceM, OpenMicCarPedRangeM);
                // Starting just above the search range lets any ped that passes the checks become
                // the best.
                float bestDistance = searchRange + 0.1f;

                GTA.Ped[] nearby = null;
                try
                {
                    nearby = World.GetNearbyPeds(playerPed, searchRange);
                }
                catch
                {
                }
                if (nearby == null) return null;

                foreach (GTA.Ped ped in nearby)
                {
                    if (ped == null)
                    {
                        continue;
                    }
                    try
                    {
                        if (!ped.Exists() || ped.IsDead)
                        {
                            continue;
                        }
                        int handle = ped.Handle;
                        if (handle == 0 || handle == playerHandle)
                        {
                            continue;
                        }
                        if (!ped.IsHuman)
                        {
                            continue;
                        }
                        try
                        {
                            // If IsPolice throws, the ped is kept as a candidate.
                            if (LsFunctions.IsPolice(ped))
                            {
                                continue;
                            }
                        }
                        catch
                        {
                        }

                        bool pedInVehicle = false;
                        try
                        {
                            pedInVehicle = ped.IsInVehicle();
                        }
                        catch
                        {
                        }
                        float maxRange = pedInVehicle ? (float)OpenMicCarPedRangeM : (float)OpenMicDistanceM;

                        Vector3 toPed = ped.Position - playerPos;
                        float distance = toPed.Length();
                        // Peds closer than 0.5 m are skipped. This also keeps the division below
                        // away from a near-zero distance.
                        if (distance < 0.5f || distance > maxRange)
                        {
                            continue;
                        }
                        toPed /= distance;
                        // Both vectors have unit length, so dot is the cosine of the angle between
                        // them. A threshold of 0.5, for example, accepts peds within 60 degrees of
                        // the look direction.
                        float dot = toPed.X * lookDir.X + toPed.Y * lookDir.Y + toPed.Z * lookDir.Z;
                        // Facing only filters; among peds that pass, the nearest one wins.
                        if (dot >= (float)OpenMicFacingDot && distance < bestDistance)
                        {
                            bestDistance = distance;
                            best = ped;
                        }
                    }
                    catch
                    {
                    }
                }
                return best;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Chooses a talk target while the player is in a vehicle. It finds the first eligible
        /// occupant in seat order Passenger, LeftRear, RightRear, Driver, and the best ped outside
        /// within OpenMicCarRangeM. Outside peds are ranked by the highest facing dot, not by
        /// distance. If the camera looks ahead along the vehicle and a passenger exists, the
        /// passenger is returned; otherwise the outside ped, and failing that the passenger. Any
        /// failure gives null.
        /// </summary>
        private static GTA.Ped FindInCarTalkTarget()
        {
            try
            {
                GTA.Ped playerPed = LSL.player?.Character;
                if (playerPed == null || !playerPed.Exists()) return null;
                Vector3 playerPos = playerPed.Position;
                int playerHandle = playerPed.Handle;

                Vector3 lookDir;
                try
                {
                    Vector3 camRot = GameplayCamera.Rotation;
                    float pitch = (float)(camRot.X * Math.PI / 180d);
                    float yaw = (float)(camRot.Z * Math.PI / 180d);
                    float cosPitch = (float)Math.Cos(pitch);
                    lookDir = new Vector3(-(float)Math.Sin(yaw) * cosPitch, (float)Math.Cos(yaw) * cosPitch, (float)Math.Sin(pitch));
                }
                catch
                {
                    lookDir = playerPed.ForwardVector;
                }

                Vehicle playerVehicle = null;
                bool inVehicle = false;
                try
                {
                    inVehicle = playerPed.IsInVehicle();
                }
                catch
                {
                }
                try
                {
                    if (inVehicle) playerVehicle = playerPed.CurrentVehicle;
                }
                catch
                {
                }

                GTA.Ped passenger = null;
                if (inVehicle && playerVehicle != null && playerVehicle.Exists())
                {
                    // The Driver seat is checked last. The IsPlayer check below skips the player
                    // if found in a seat.
                    VehicleSeat[] seats = new VehicleSeat[]
                    {
                        VehicleSeat.Passenger,
                        VehicleSeat.LeftRear,
                        VehicleSeat.RightRear,
                        VehicleSeat.Driver
                    };
                    foreach (VehicleSeat seat in seats)
                    {
                        GTA.Ped occupant = null;
                        try
                        {
                            occupant = playerVehicle.GetPedOnSeat(seat);
                        }
                        catch
                        {
                        }
                        if (occupant == null)
                        {
                            continue;
                        }
                        try
                        {
                            // If checking an occupant throws, that occupant is skipped. This
                            // differs from the outside loop, where an IsPolice failure keeps the
                            // ped.
                            if (!(occupant.Exists() && !occupant.IsDead && !occupant.IsPlayer) || !occupant.IsHuman)
                            {
                                continue;
                            }
                            if (LsFunctions.IsPolice(occupant))
                            {
                                continue;
                            }
                        }
                        catch
                        {
                            continue;
                        }
                        passenger = occupant;
                        break;
                    }
                }

                float range = (float)OpenMicCarRangeM;
                GTA.Ped outsideBest = null;
                // -2 is below any possible cosine (the minimum is -1), so the first ped that meets
                // the threshold becomes the best.
                float bestDot = -2f;

                GTA.Ped[] nearby = null;
                try
                {
                    // The cache is tried first; the world query runs only if the cache returns
                    // null or throws.
                    nearby = OtbNearbyCache.GetCached(range);
                }
                catch
                {
                }
                if (nearby == null)
                {
                    try
                    {
                        nearby = World.GetNearbyPeds(playerPed, range);
                    }
                    catch
                    {
                    }
                }

                if (nearby != null)
                {
                    foreach (GTA.Ped ped in nearby)
                    {
                        if (ped == null)
                        {
                            continue;
                        }
                        try
                        {
                            if (!ped.Exists() || ped.IsDead)
                            {
                                continue;
                            }
                            int handle = ped.Handle;
                            if (handle == 0 || handle == playerHandle)
                            {
                                continue;
                            }
                            if (!ped.IsHuman)
                            {
                                continue;
                            }
                            try
                            {
                                if (LsFunctions.IsPolice(ped))
                                {
                                    continue;
                                }
                            }
                            catch
                            {
                            }
                            try
                            {
                                // The chosen passenger is left out of the outside candidates so
                                // the same ped is not counted twice.
                                if (passenger != null && handle == passenger.Handle)
                                {
                                    continue;
                                }
                            }
                            catch
                            {
                            }
                            try
                            {
                                Vehicle pedVehicle = ped.CurrentVehicle;
                                // Every other occupant of the player's vehicle is left out too,
                                // including those not chosen as the passenger.
                                if (pedVehicle != null && playerVehicle != null && pedVehicle.Handle == playerVehicle.Handle)
                                {
                                    continue;
                                }
                            }
                            catch
                            {
                            }

                            Vector3 toPed = ped.Position - playerPos;
                            float distance = toPed.Length();
                            if (distance < 0.5f || distance > range)
                            {
                                continue;
                            }
                            toPed /= distance;
                            float dot = toPed.X * lookDir.X + toPed.Y * lookDir.Y + toPed.Z * lookDir.Z;
                            if (dot >= (float)OpenMicCarFacingDot && dot > bestDot)
                            {
                                bestDot = dot;
                                outsideBest = ped;
                            }
                        }
                        catch
                        {
                        }
                    }
                }

                bool lookingAhead = false;
                try
                {
                    // Compares the vehicle's forward direction, or the ped's if there is no
                    // vehicle, with where the camera looks.
                    Vector3 forward = playerVehicle != null ? playerVehicle.ForwardVector : playerPed.ForwardVector;
                    float aheadDot = forward.X * lookDir.X + forward.Y * lookDir.Y + forward.Z * lookDir.Z;
                    lookingAhead = aheadDot >= (float)OpenMicCarLookAheadDot;
                }
                catch
                {
                }

                // Example: looking out of the windscreen with a front passenger gives the
                // passenger; looking sideways at someone on the pavement gives that ped; looking
                // sideways with nobody outside gives the passenger.
                if (lookingAhead && passenger != null) return passenger;
                if (outsideBest != null) return outsideBest;
                return passenger;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Handles each NAudio capture buffer. It logs the first event once, then timestamps the
        /// buffer and resets micRearmFailCount. It cleans the samples in place and sends them to
        /// exactly one consumer: onset detection while arming without hands-free, the VAD while
        /// hands-free, or the push-to-talk WAV writer otherwise. Exceptions are logged, not
        /// rethrown.
        /// </summary>
        private static void OnWhisperAudio(object sender, WaveInEventArgs e)
        {
            if (!_firstAudioLogged)
            {
                _firstAudioLogged = true;
                try
                {
                    OtbConvoLog.Log("Mic.firstAudioEvent", "bytes=" + (e?.BytesRecorded ?? 0).ToString() + " handsfree=" + handsfreeActive.ToString());
                }
                catch
                {
                }
            }

            try
            {
                // The timestamp is set before the empty-buffer check, so even an empty event
                // counts as recent mic activity.
                lastMicAudioMs = Environment.TickCount;
                if (micRearmFailCount != 0) micRearmFailCount = 0;
                if (e == null || e.Buffer == null || e.BytesRecorded <= 0) return;

                try
                {
                    // Works in place, so every later consumer sees the cleaned samples. If cleanup
                    // throws, the buffer may be only partly processed.
                    AmplifyAndCleanBuffer(e.Buffer, e.BytesRecorded);
                }
                catch
                {
                }

                // The arming check comes before the hands-free check, so onset detection runs only
                // before hands-free has started.
                if (openMicArming && !handsfreeActive)
                {
                    OpenMicOnsetCheck(e.Buffer, e.BytesRecorded);
                    return;
                }
                if (handsfreeActive)
                {
                    ProcessHandsfreeVad(e.Buffer, e.BytesRecorded);
                    return;
                }
                // Push-to-talk path: raw cleaned bytes are added to the open WAV that
                // StopMicSession finalizes.
                if (whisperWavWriter != null)
                {
                    whisperWavWriter.Write(e.Buffer, 0, e.BytesRecorded);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    OtbConvoLog.Log("Mic.OnWhisperAudio.ex", ex.Message);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Cleans a 16-bit PCM buffer in place. The steps are: subtract the buffer's mean,
        /// optionally high-pass, optionally pre-emphasize, zero out samples below the noise gate,
        /// apply gain (AGC or fixed), and clamp to the short range. Filter, noise-floor and AGC
        /// state are kept in static fields, so the filters carry on smoothly from one buffer to the
        /// next. It does nothing when MicCleanupEnabled is off.
        /// </summary>
        private static void AmplifyAndCleanBuffer(byte[] buf, int bytes)
        {
            if (!MicCleanupEnabled) return;
            if (buf == null || bytes < 2) return;

            // Settings are clamped: fixed gain to the range 0.1 to 10, AGC maximum gain to at
            // least 1, and the fixed gate to at least 0.
            float fixedGain = (float)MicGain;
            if (fixedGain < 0.1f) fixedGain = 0.1f;
            if (fixedGain > 10f) fixedGain = 10f;
            bool highpass = MicHighpassEnabled;
            bool agc = MicAgcEnabled;
            bool preEmphasis = MicPreEmphasisEnabled;
            bool adaptiveGate = MicAdaptiveGate;
            float preEmphCoef = (float)MicPreEmphasisCoef;
            float agcTarget = (float)MicAgcTargetRms;
            float agcMaxGain = (float)MicAgcMaxGain;
            if (agcMaxGain < 1f) agcMaxGain = 1f;
            float fixedGate = (float)MicNoiseGateAmp;
            if (fixedGate < 0f) fixedGate = 0f;

            int samples = bytes / 2;
            if (samples <= 0) return;

            // The first pass measures the raw buffer before any processing. Example: samples 100
            // and 300 give a DC offset of 200 and an RMS of sqrt((10000 + 90000) / 2), about 224.
            long sum = 0L;
            double sumSquares = 0d;
            for (int i = 0; i + 1 < bytes; i += 2)
            {
                short sample = (short)(buf[i] | buf[i + 1] << 8);
                sum += sample;
                sumSquares += (double)sample * sample;
            }
            float dcOffset = (float)sum / samples;
            float bufRms = (float)Math.Sqrt(sumSquares / samples);

            float gate;
            if (adaptiveGate)
            {
                // The adaptive floor learns only from buffers quieter than 1.8 times the current
                // floor, so speech does not raise it. Each such buffer moves it 5% toward bufRms,
                // and it is clamped to 80 to 3000. The gate is 2.5 times the floor. Example: floor
                // 200 and bufRms 300 (below 360) give floor 205 and gate 512.5.
                if (bufRms < _adaptiveNoiseFloor * 1.8f)
                {
                    _adaptiveNoiseFloor = 0.95f * _adaptiveNoiseFloor + 0.05f * bufRms;
                }
                if (_adaptiveNoiseFloor < 80f) _adaptiveNoiseFloor = 80f;
                if (_adaptiveNoiseFloor > 3000f) _adaptiveNoiseFloor = 3000f;
                gate = _adaptiveNoiseFloor * 2.5f;
            }
            else
            {
                gate = fixedGate;
            }

            float newGain = _agcCurrentGain;
            // AGC adapts only on buffers above 1.2 times the gate. The desired gain is target /
            // RMS, clamped to 0.5 up to the maximum. Each buffer may change the gain by at most
            // +12% or -11%. Example: gain 1.0, target 3000, RMS 1000 give desired 3, so the new
            // gain is 1.12.
            if (agc && bufRms > gate * 1.2f)
            {
                float desired = agcTarget / Math.Max(1f, bufRms);
                if (desired < 0.5f) desired = 0.5f;
                if (desired > agcMaxGain) desired = agcMaxGain;
                float current = _agcCurrentGain;
                if (desired > current * 1.12f) newGain = current * 1.12f;
                else if (desired < current * 0.89f) newGain = current * 0.89f;
                else newGain = desired;
            }
            // With AGC off, newGain equals the stored gain, so the AGC state stays unchanged while
            // the fixed gain is used.
            float gain = agc ? newGain : fixedGain;
            _agcCurrentGain = newGain;

            // Filter memories are copied into locals for the loop and written back afterwards, so
            // the next buffer continues from the last sample.
            float prevX = _hpfPrevX;
            float prevY = _hpfPrevY;
            float prevEmph = _preEmphPrev;
            for (int i = 0; i + 1 < bytes; i += 2)
            {
                short sample = (short)(buf[i] | buf[i + 1] << 8);
                float value = sample - dcOffset;
                if (highpass)
                {
                    // One-pole DC-blocking high-pass: y = 0.96 * (y_prev + x - x_prev). prevX
                    // keeps the input before filtering.
                    float filtered = 0.96f * (prevY + value - prevX);
                    prevX = value;
                    prevY = filtered;
                    value = filtered;
                }
                if (preEmphasis)
                {
                    // Pre-emphasis y = x - coef * x_prev, applied to the value after the
                    // high-pass.
                    float emphasized = value - preEmphCoef * prevEmph;
                    prevEmph = value;
                    value = emphasized;
                }
                // The gate is applied before gain, in raw amplitude units: any sample whose
                // filtered magnitude is below the gate becomes silence.
                if (value > -gate && value < gate) value = 0f;
                value *= gain;
                // Clamping comes before the cast, because casting an out-of-range float to short
                // does not saturate.
                if (value > 32767f) value = 32767f;
                else if (value < -32768f) value = -32768f;
                short output = (short)value;
                // The sample is written back in the same little-endian byte order it was read in.
                buf[i] = (byte)(output & 0xFF);
                buf[i + 1] = (byte)(output >> 8 & 0xFF);
            }
            _hpfPrevX = prevX;
            _hpfPrevY = prevY;
            _preEmphPrev = prevEmph;

            _diagBufferCount++;
            // While hands-free, diagnostics are logged at most once per SCENE_MAX_TOTAL_MS; a
            // stamp of 0 means the first buffer always logs.
            if (handsfreeActive)
            {
                int now = Environment.TickCount;
                if (_diagLastLogAtMs == 0 || now - _diagLastLogAtMs > SCENE_MAX_TOTAL_MS)
                {
                    _diagLastLogAtMs = now;
                    try
                    {
                        OtbConvoLog.Log("Mic.diag", "bufRms=" + bufRms.ToString("F0") + " noiseFloor=" + _adaptiveNoiseFloor.ToString("F0") + " gate=" + gate.ToString("F0") + " agcGain=" + _agcCurrentGain.ToString("F2") + "x bufN=" + _diagBufferCount.ToString());
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Runs hands-free voice activity detection on one cleaned buffer. While the ped is
        /// speaking, only barge-in is checked; a barge-in then falls through to the normal path
        /// with the same buffer. Otherwise, in order: the post-TTS grace period suppresses input, a
        /// stored pending flush takes priority, the buffer is added to an 8-slot pre-roll ring, and
        /// onset or flush is decided. A completed utterance is sent to Whisper or held while a turn
        /// is in progress.
        /// </summary>
        private static void ProcessHandsfreeVad(byte[] buffer, int bytesRecorded)
        {
            if (waveIn == null) return;

            if (pedSpeaking)
            {
                // With barge-in disabled, buffers received during ped speech are ignored entirely
                // and do not enter the pre-roll.
                if (!BargeInEnabled) return;
                int bargeSamples = bytesRecorded / 2;
                if (bargeSamples <= 0) return;
                double bargeSumSquares = 0d;
                for (int i = 0; i + 1 < bytesRecorded; i += 2)
                {
                    short sample = (short)(buffer[i] | buffer[i + 1] << 8);
                    bargeSumSquares += (double)sample * sample;
                }
                double bargeRms = Math.Sqrt(bargeSumSquares / bargeSamples);
                lock (vadLock)
                {
                    // Needs BargeInFrames loud buffers in a row; one quiet buffer resets the
                    // count. The return inside the lock releases it.
                    if (bargeRms >= BargeInRms)
                    {
                        bargeConsecutiveLoudFrames++;
                    }
                    else
                    {
                        bargeConsecutiveLoudFrames = 0;
                        return;
                    }
                    if (bargeConsecutiveLoudFrames < BargeInFrames) return;
                    bargeConsecutiveLoudFrames = 0;
                }
                try
                {
                    OtbCrashTrail.Log("Vad.bargeIn", "rms=" + ((int)bargeRms).ToString());
                }
                catch
                {
                }
                try
                {
                    // A barge-in stops TTS and clears the turn state. Incrementing
                    // currentSessionId makes any pending watchdog for the old session do nothing.
                    StopCurrentTts();
                }
                catch
                {
                }
                pedSpeaking = false;
                try
                {
                    currentSessionId++;
                }
                catch
                {
                }
                try
                {
                    requestInFlight = false;
                }
                catch
                {
                }
                try
                {
                    // The grace period is cleared so this same buffer goes on to the VAD below
                    // instead of being suppressed.
                    vadPostTtsGraceUntil = 0;
                }
                catch
                {
                }
                try
                {
                    NotifyOnMainThread("~b~(go ahead)~s~");
                }
                catch
                {
                }
            }

            int now = Environment.TickCount;
            // During the grace period the loud-buffer counter is reset, so an onset has to build
            // up again after it ends.
            if (vadPostTtsGraceUntil != 0 && now < vadPostTtsGraceUntil)
            {
                lock (vadLock)
                {
                    vadConsecutiveLoudFrames = 0;
                }
                return;
            }

            // If a pending flush was dispatched, this buffer is neither measured nor added to the
            // pre-roll.
            if (TryDispatchPendingVadFlush()) return;

            int samples = bytesRecorded / 2;
            if (samples <= 0) return;
            double sumSquares = 0d;
            for (int i = 0; i + 1 < bytesRecorded; i += 2)
            {
                short sample = (short)(buffer[i] | buffer[i + 1] << 8);
                sumSquares += (double)sample * sample;
            }
            double rms = Math.Sqrt(sumSquares / samples);

            lock (vadLock)
            {
                // The ring stores its own copy, so later writes into the caller's array do not
                // change it.
                byte[] copy = new byte[bytesRecorded];
                Buffer.BlockCopy(buffer, 0, copy, 0, bytesRecorded);
                vadPreRoll[vadPreRollHead] = copy;
                vadPreRollLens[vadPreRollHead] = bytesRecorded;
                // The head is the next slot to write; the filled count stops at 8, and after that
                // the oldest chunk is overwritten.
                vadPreRollHead = (vadPreRollHead + 1) % 8;
                if (vadPreRollFilled < 8) vadPreRollFilled++;
            }

            bool flush = false;
            byte[] wavBytes = null;
            int durationMs = 0;
            int silenceMs = 0;
            string reason = "";

            lock (vadLock)
            {
                if (!vadInUtterance)
                {
                    if (rms >= VadStartRms)
                    {
                        vadConsecutiveLoudFrames++;
                    }
                    else
                    {
                        vadConsecutiveLoudFrames = 0;
                    }
                    // An utterance starts only after VadHysteresisFrames loud buffers in a row;
                    // any quiet buffer before that resets the count.
                    if (vadConsecutiveLoudFrames >= VadHysteresisFrames)
                    {
                        vadInUtterance = true;
                        vadUtteranceStartedAt = now;
                        vadSilenceStartedAt = 0;
                        vadConsecutiveLoudFrames = 0;
                        try
                        {
                            OtbConvoLog.Log("VAD.onset", "rms=" + rms.ToString("F0") + " start=" + VadStartRms.ToString("F0") + " end=" + VadEndRms.ToString("F0") + " preRoll=" + vadPreRollFilled.ToString());
                        }
                        catch
                        {
                        }
                        try
                        {
                            // IgnoreDisposeStream lets the WAV writer be disposed while the
                            // MemoryStream stays readable for ToArray at flush time.
                            vadUtteranceBuf = new MemoryStream();
                            vadUtteranceWriter = new WaveFileWriter(new IgnoreDisposeStream(vadUtteranceBuf), waveIn.WaveFormat);
                            // Starts at the oldest stored chunk. Example: head 3 with 8 filled
                            // starts at slot 3; head 3 with 3 filled starts at slot 0.
                            int index = (vadPreRollHead - vadPreRollFilled + 8) % 8;
                            for (int n = 0; n < vadPreRollFilled; n++)
                            {
                                byte[] chunk = vadPreRoll[index];
                                int chunkLen = vadPreRollLens[index];
                                if (chunk != null && chunkLen > 0)
                                {
                                    try
                                    {
                                        vadUtteranceWriter.Write(chunk, 0, chunkLen);
                                    }
                                    catch
                                    {
                                    }
                                }
                                index = (index + 1) % 8;
                            }
                            vadUtteranceWriter.Write(buffer, 0, bytesRecorded);
                        }
                        catch
                        {
                            // If setup fails, the utterance is abandoned and its objects released,
                            // so the next onset starts clean.
                            vadInUtterance = false;
                            try
                            {
                                vadUtteranceWriter?.Dispose();
                            }
                            catch
                            {
                            }
                            try
                            {
                                vadUtteranceBuf?.Dispose();
                            }
                            catch
                            {
                            }
                            vadUtteranceWriter = null;
                            vadUtteranceBuf = null;
                        }
                    }
                }
                else
                {
                    try
                    {
                        vadUtteranceWriter?.Write(buffer, 0, bytesRecorded);
                    }
                    catch
                    {
                    }

                    // Reaching the maximum length flushes even during speech, and this takes
                    // priority over the silence test.
                    int elapsed = now - vadUtteranceStartedAt;
                    if (elapsed >= VadMaxUtteranceMs)
                    {
                        flush = true;
                        reason = "max";
                    }
                    else if (rms >= VadEndRms)
                    {
                        vadSilenceStartedAt = 0;
                    }
                    else
                    {
                        // Silence is timed from the first quiet buffer and reset by any buffer at
                        // or above VadEndRms. A silence flush also needs the utterance to have
                        // reached VadMinUtteranceMs. Example: tail 800 and min 500, onset at 0,
                        // quiet from 1000: the flush comes on the first buffer at or after 1800.
                        if (vadSilenceStartedAt == 0) vadSilenceStartedAt = now;
                        int silence = now - vadSilenceStartedAt;
                        if (silence >= VadSilenceTailMs && elapsed >= VadMinUtteranceMs)
                        {
                            flush = true;
                            reason = "silence";
                            silenceMs = silence;
                        }
                    }

                    if (flush)
                    {
                        durationMs = elapsed;
                        // A flush within 600 ms of the previous one is cancelled. The utterance
                        // stays open and keeps recording, and later buffers decide again.
                        if (vadLastFlushAt != 0 && now - vadLastFlushAt < 600)
                        {
                            flush = false;
                        }
                        else
                        {
                            vadLastFlushAt = now;
                            try
                            {
                                // The writer is finalized before the bytes are read, so wavBytes
                                // holds a complete WAV.
                                vadUtteranceWriter?.Flush();
                                vadUtteranceWriter?.Dispose();
                            }
                            catch
                            {
                            }
                            vadUtteranceWriter = null;
                            try
                            {
                                wavBytes = vadUtteranceBuf?.ToArray();
                            }
                            catch
                            {
                                wavBytes = null;
                            }
                            try
                            {
                                OtbConvoLog.Log("VAD.flush", "reason=" + reason + " durationMs=" + durationMs.ToString() + " silenceMs=" + silenceMs.ToString() + " bytes=" + (wavBytes != null ? wavBytes.Length : 0).ToString() + " requestInFlight=" + requestInFlight.ToString() + " pedSpeaking=" + pedSpeaking.ToString());
                            }
                            catch
                            {
                            }
                            try
                            {
                                vadUtteranceBuf?.Dispose();
                            }
                            catch
                            {
                            }
                            vadUtteranceBuf = null;
                            // Resets the utterance state so the next onset opens a new utterance.
                            vadInUtterance = false;
                            vadUtteranceStartedAt = 0;
                            vadSilenceStartedAt = 0;
                        }
                    }
                }
            }

            // When a turn is in progress, nothing is sent. If a request is in flight and the ped
            // is not speaking, a WAV over 4096 bytes is stored as the single pending flush,
            // replacing any earlier one. While the ped is speaking, the flush is dropped.
            if (flush && (requestInFlight || pedSpeaking))
            {
                if (requestInFlight && !pedSpeaking && wavBytes != null && wavBytes.Length > 4096)
                {
                    StorePendingVadFlush(wavBytes, currentTalkTarget, durationMs, silenceMs);
                }
                flush = false;
                try
                {
                    if (pedSpeaking && !requestInFlight)
                    {
                        OtbConvoLog.Log("VAD.gate.pedSpeaking", "dropped flush; held by pedSpeaking (TTS in flight)");
                    }
                    else if (requestInFlight)
                    {
                        OtbConvoLog.Log("VAD.gate.requestInFlight", "stored one pending flush; held by active STT/LLM/TTS turn");
                    }
                }
                catch
                {
                }
            }

            // Only WAVs over 4096 bytes are sent.
            if (flush && wavBytes != null && wavBytes.Length > 4096)
            {
                GTA.Ped targetForRequest = currentTalkTarget;
                // The session id is incremented and requestInFlight set before any work starts, so
                // later buffers see the turn as busy and store their flushes.
                currentSessionId++;
                int mySessionId = currentSessionId;
                requestInFlight = true;
                requestInFlightSetAtMs = Environment.TickCount;

                OnMainThread(() =>
                {
                    try
                    {
                        UI.ShowSubtitle("~b~Transcribing...~s~", 8000);
                    }
                    catch
                    {
                    }
                });

                int watchdogSessionId = mySessionId;
                // The callback given to ScheduleIn with 45000 clears requestInFlight only if it is
                // still set and the session id has not changed. A newer turn or a barge-in that
                // changed the id turns it into a no-op.
                ScheduleIn(45000, () =>
                {
                    if (requestInFlight && currentSessionId == watchdogSessionId)
                    {
                        requestInFlight = false;
                        try
                        {
                            UI.Notify("~o~Live Dialog:~s~ request timed out — mic re-armed.");
                        }
                        catch
                        {
                        }
                        try
                        {
                            UI.ShowSubtitle("", 1);
                        }
                        catch
                        {
                        }
                    }
                });

                byte[] wavBytesCopy = wavBytes;
                // If preprocessing throws or returns null, the raw WAV is sent instead.
                Task.Run(() =>
                {
                    byte[] processed;
                    try
                    {
                        processed = PreprocessWavForWhisper(wavBytesCopy);
                    }
                    catch
                    {
                        processed = wavBytesCopy;
                    }
                    TranscribeWithWhisper(processed ?? wavBytesCopy, targetForRequest, mySessionId);
                });
            }
        }

        /// <summary>
        /// Stores one pending utterance under vadLock, replacing any earlier one, together with its
        /// target, lengths and the time it was stored; TryDispatchPendingVadFlush later checks its
        /// age.
        /// </summary>
        private static void StorePendingVadFlush(byte[] wavBytes, GTA.Ped target, int durationMs, int silenceMs)
        {
            try
            {
                lock (vadLock)
                {
                    pendingVadFlushBytes = wavBytes;
                    pendingVadFlushTarget = target;
                    pendingVadFlushStoredAtMs = Environment.TickCount;
                    pendingVadFlushDurationMs = durationMs;
                    pendingVadFlushSilenceMs = silenceMs;
                }
                try
                {
                    OtbConvoLog.Log("VAD.pending.store", "bytes=" + (wavBytes != null ? wavBytes.Length : 0).ToString() + " durationMs=" + durationMs.ToString() + " silenceMs=" + silenceMs.ToString());
                }
                catch
                {
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true only when it has started a transcription. It first needs no request in
        /// flight and no ped speech. It then takes the pending slot and clears it in one step under
        /// vadLock, so each stored flush is used at most once. A flush older than
        /// SCENE_MAX_TOTAL_MS, or of 4096 bytes or fewer, is discarded and false is returned.
        /// </summary>
        private static bool TryDispatchPendingVadFlush()
        {
            try
            {
                if (requestInFlight || pedSpeaking)
                {
                    return false;
                }

                byte[] wavBytes;
                GTA.Ped target;
                int storedAtMs;
                int durationMs;
                int silenceMs;
                lock (vadLock)
                {
                    if (pendingVadFlushBytes == null)
                    {
                        return false;
                    }
                    wavBytes = pendingVadFlushBytes;
                    target = pendingVadFlushTarget;
                    storedAtMs = pendingVadFlushStoredAtMs;
                    durationMs = pendingVadFlushDurationMs;
                    silenceMs = pendingVadFlushSilenceMs;
                    pendingVadFlushBytes = null;
                    pendingVadFlushTarget = null;
                    pendingVadFlushStoredAtMs = 0;
                    pendingVadFlushDurationMs = 0;
                    pendingVadFlushSilenceMs = 0;
                }

                // A stored time of 0 is treated as age 0, so such a flush is never too old.
                int ageMs = storedAtMs > 0 ? Environment.TickCount - storedAtMs : 0;
                if (ageMs > SCENE_MAX_TOTAL_MS)
                {
                    try
                    {
                        OtbConvoLog.Log("VAD.pending.drop", "ageMs=" + ageMs.ToString() + " bytes=" + (wavBytes != null ? wavBytes.Length : 0).ToString());
                    }
                    catch
                    {
                    }
                    return false;
                }
                if (wavBytes == null || wavBytes.Length <= 4096)
                {
                    return false;
                }

                // Marks the turn busy the same way a direct flush does, with its own watchdog for
                // this session id.
                currentSessionId++;
                int mySessionId = currentSessionId;
                requestInFlight = true;
                requestInFlightSetAtMs = Environment.TickCount;
                try
                {
                    OtbConvoLog.Log("VAD.pending.dispatch", "bytes=" + wavBytes.Length.ToString() + " durationMs=" + durationMs.ToString() + " silenceMs=" + silenceMs.ToString() + " ageMs=" + ageMs.ToString());
                }
                catch
                {
                }

                OnMainThread(() =>
                {
                    try
                    {
                        UI.ShowSubtitle("~b~Transcribing queued reply...~s~", 8000);
                    }
                    catch
                    {
                    }
                });

                int watchdogSessionId = mySessionId;
                ScheduleIn(45000, () =>
                {
                    if (requestInFlight && currentSessionId == watchdogSessionId)
                    {
                        requestInFlight = false;
                        try
                        {
                            UI.Notify("~o~Live Dialog:~s~ queued request timed out - mic re-armed.");
                        }
                        catch
                        {
                        }
                        try
                        {
                            UI.ShowSubtitle("", 1);
                        }
                        catch
                        {
                        }
                    }
                });

                byte[] wavBytesCopy = wavBytes;
                // Falls back to the current target if no target was stored with the flush.
                GTA.Ped targetForRequest = target ?? currentTalkTarget;
                Task.Run(() =>
                {
                    byte[] processed;
                    try
                    {
                        processed = PreprocessWavForWhisper(wavBytesCopy);
                    }
                    catch
                    {
                        processed = wavBytesCopy;
                    }
                    try
                    {
                        OtbConvoLog.Log("VAD.pending.preprocess", "sourceBytes=" + wavBytesCopy.Length.ToString() + " outBytes=" + (processed != null ? processed.Length : 0).ToString());
                    }
                    catch
                    {
                    }
                    TranscribeWithWhisper(processed ?? wavBytesCopy, targetForRequest, mySessionId);
                });
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
