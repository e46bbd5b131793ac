using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SimpleLPR3
{
    /// <summary>
    /// Describe setup parameters for the temporal plate candidates tracker
    /// </summary>
    [ComVisible(false)]
    public struct PlateCandidateTrackerSetupParms
    {
        /// <summary>
        /// The time interval that we wish to observe a candidate before
        /// making a decision about a result to publish or not to publish
        /// for the user.  Basically, we wait this much time after we first
        /// see a candidate.  At the end of the trigger window, we compare
        /// the candidate we see most to an historically observed candidate,
        /// if one exists, and deterimine if this new candidate is "better".
        /// 
        /// Better can be many things, better read match confidence,
        /// better frame confidence, or other combinations of stuff.
        /// 
        /// It is all a matter of heuristics and feedback, 
        /// </summary>
        public float triggerWindowInSec;
        /// <summary>
        /// The maxmimum amount of time we wait since a candidate was
        /// last observed before removing it from the list of active
        /// candidates.  If, for example, a valid candidate appered in 
        /// a video stream briefly and was shadowed by an occlusion
        /// (a person walking in front of it).  We at max wait this
        /// amount of time before considering the candidate gone
        /// (and publishing it if we haven't yet).
        /// </summary>
        public float maxIdleTimeInSec; 
        /// <summary>
        /// The number of the times we should see the candidate
        /// before we consider it for publishing.  Should be
        /// less than the number of times we are willing to wait
        /// for it.
        /// </summary>
        public uint minTriggerFrameCount;
        /// <summary>
        /// The width of the thumbnails we publish
        /// </summary>
        public int thumbnailWidth;
        /// <summary>
        /// The height of the thumbnails we publish
        /// </summary>
        public int thumbnailHeight;
        /// <summary>
        /// Returns a default setup parameters struct that sets the trigger
        /// window to 3 seconds, quiescent timeout to 3.5 second, frames
        /// to observe before publishing is 3, thumbnail size to be 256x128
        /// </summary>
        public static PlateCandidateTrackerSetupParms Default
        {
            // Returns the same values as the constructor's optional defaults.
            get
            {
                return new PlateCandidateTrackerSetupParms()
                {
                    triggerWindowInSec = 3f,
                    maxIdleTimeInSec = 3.5f,
                    minTriggerFrameCount = 3,
                    thumbnailWidth = 256,
                    thumbnailHeight = 128
                }; 
            }
        }
        /// <summary>
        /// Constructor with optional arguments
        /// </summary>
        /// <param name="triggerWindowInSec"></param>
        /// <param name="maxIdleTimeInSec"></param>
        /// <param name="minTriggerFrameCount"></param>
        /// <param name="thumbnailWidth"></param>
        /// <param name="thumbnailHeight"></param>
        public PlateCandidateTrackerSetupParms(
            float triggerWindowInSec = 3f,
            float maxIdleTimeInSec = 3.5f,
            uint minTriggerFrameCount = 3,
            int thumbnailWidth = 256,
            int thumbnailHeight = 128
            )
        {
            // Stored as given, with no range checks.
            this.triggerWindowInSec = triggerWindowInSec;
            this.maxIdleTimeInSec = maxIdleTimeInSec;
            this.minTriggerFrameCount = minTriggerFrameCount;
            this.thumbnailWidth = thumbnailWidth;
            this.thumbnailHeight = thumbnailHeight;
        }
    }
}

namespace SimpleLPR3
{
    using Shimmy = global::SimpleLPR3.detail.Shimmy;

    /// <summary>
    /// Holds conversion of natively returned resutls to their .NET versions
    /// </summary>
    static class ConvertFromNative
    {
        /// <summary>
        /// Builds a managed copy of one native candidate. The caller keeps ownership of hCand and
        /// releases it.
        /// </summary>
        public static Candidate cvtCandidate(Shimmy shimmy, IntPtr hCand)
        {
            Shimmy.SIMPLELPR_Rect shimmyRect;

            shimmy.Candidate_boundingBox_get(hCand, out shimmyRect);

            Candidate candidate = new Candidate() 
            { 
                brightBackground = shimmy.Candidate_brightBackground_get(hCand) > 0,
                bbox = new System.Drawing.Rectangle()
                {
                    X = shimmyRect.left,
                    Y = shimmyRect.top,
                    Width = shimmyRect.width,
                    Height = shimmyRect.height
                },
                matches = new List<CountryMatch> { },
                plateDetectionConfidence = shimmy.Candidate_plateRegionDetectionConfidence_get(hCand)
            };

            Shimmy.SIMPLELPR_Quad quad;

            // Plate Region Vertices
            shimmy.Candidate_plateRegionVertices_get(hCand, out quad);
            // The array length follows whatever the native quad holds rather than a fixed four
            // points.
            candidate.plateRegionVertices = new System.Drawing.Point[quad.vertices.Length];
            for (int i = 0; i < quad.vertices.Length; i++)
            {
                candidate.plateRegionVertices[i].X = quad.vertices[i].x;
                candidate.plateRegionVertices[i].Y = quad.vertices[i].y;
            }

            // Matches

            var numMatches = shimmy.Candidate_numCountryMatches_get(hCand);

            // When the native count is zero, the candidate keeps an empty, non-null matches list.
            for (uint iMatch = 0; iMatch < numMatches; ++iMatch)
            {
                var hMatch = shimmy.Candidate_countryMatch_get(hCand, iMatch);

                // The match handle is released in finally, so a throw while reading text, bounds
                // or elements still drops the native reference.
                try
                {

                    // Match Bounding Box
                    shimmy.CountryMatch_boundingBox_get(hMatch, out shimmyRect);


                    CountryMatch match = new CountryMatch()
                    {
                        text = shimmy.CountryMatch_text_get(hMatch),
                        country = shimmy.CountryMatch_country_get(hMatch),
                        countryISO = shimmy.CountryMatch_countryISO_get(hMatch),
                        confidence = shimmy.CountryMatch_confidence_get(hMatch),
                        bbox = new System.Drawing.Rectangle()
                        {
                            X = shimmyRect.left,
                            Y = shimmyRect.top,
                            Width = shimmyRect.width,
                            Height = shimmyRect.height
                        },
                        elements = new List<Element>()
                    };

                    // Match Elements
                    var numElements = shimmy.CountryMatch_numElements_get(hMatch);

                    for (uint iElement = 0; iElement < numElements; ++iElement)
                    {
                        Shimmy.SIMPLELPR_Element shimmyElement;

                        shimmy.CountryMatch_element_get(hMatch, iElement, out shimmyElement);

                        Element element = new Element()
                        {
                            glyph = shimmyElement.glyph,
                            confidence = shimmyElement.fConfidence,
                            bbox = new System.Drawing.Rectangle()
                            {
                                X = shimmyElement.boundingBox.left,
                                Y = shimmyElement.boundingBox.top,
                                Width = shimmyElement.boundingBox.width,
                                Height = shimmyElement.boundingBox.height
                            }
                        };


                        match.elements.Add(element);
                    }

                    candidate.matches.Add(match);
                }
                finally
                {
                    shimmy.ReferenceCounted_release(hMatch);
                }
            }

            return candidate;
        }

        /// <summary>
        /// Appends to cds without clearing it. Each candidate handle is released after conversion,
        /// even if conversion throws.
        /// </summary>
        public static void cvt(Shimmy shimmy, IntPtr hCds, List<Candidate> cds)
        {
            var numCandidates = shimmy.Candidates_numCandidates_get(hCds);
            for (uint iCandidate = 0; iCandidate < numCandidates; ++iCandidate)
            {
                var hCand = shimmy.Candidates_candidate_get(hCds, iCandidate);

                // The try/finally keeps the handle obtained by Candidates_candidate_get from
                // leaking when cvtCandidate throws partway.
                try
                {
                    var candidate = cvtCandidate(shimmy, hCand);
                    cds.Add(candidate);
                }
                finally
                {
                    shimmy.ReferenceCounted_release(hCand);                    
                }
            }
        }
    }


    /// <summary>
    /// Holds native candidates returned by the natively recognized image
    /// or video frame, therefore they have to be disposable.
    /// </summary>
    class NativeCandidatesList : List<Candidate>, INativeObject, IDisposable
    {
        private Shimmy _shimmy;
        private IntPtr _nativeHandle;
        private bool _disposed = false;

        public IntPtr NativeHandle
        {
            get
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException("NativeCandidatesList");
                }
                return _nativeHandle;
            }
        }

        public NativeCandidatesList(SimpleLPRImpl engine, Shimmy shimmy, IntPtr nativeHandle)
        {
            _shimmy = shimmy;
            // Balanced by onReleaseRef in Dispose, so the native module stays loaded while the
            // list still holds its handle.
            _shimmy.onNewRef();

            _nativeHandle = nativeHandle;

            // The list is filled during construction, so the managed candidates are complete
            // before the caller sees it. The native handle stays held until Dispose or
            // finalization.
            ConvertFromNative.cvt(_shimmy, _nativeHandle, this);
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                if (_nativeHandle != IntPtr.Zero)
                {
                    // The handle is released once and then zeroed, so a second Dispose call or the
                    // finalizer does nothing.
                    _shimmy.ReferenceCounted_release(_nativeHandle);
                    _nativeHandle = IntPtr.Zero;
                    _shimmy.onReleaseRef();
                }

                _disposed = true;
            }
        }

        /// <summary>
        /// Runs Dispose for lists the caller never disposed, so the native result is still
        /// released.
        /// </summary>
        ~NativeCandidatesList()
        {
            Dispose();
        }
    }
}

namespace SimpleLPR3
{
    using Shimmy = global::SimpleLPR3.detail.Shimmy;

    /// <summary>
    /// Wrapper for native video frame
    /// </summary>
    sealed class VideoFrameImpl : IVideoFrame, IDisposable
    {
        private Shimmy _shimmy = null;
        private SimpleLPRImpl _eng = null;
        private IntPtr _hVF = IntPtr.Zero;
        private long _cbMemoryPressure = 0;

        // Destructor helper
        private void cleanup()
        {
            // The zero-handle guard makes cleanup idempotent. Dispose followed by the finalizer,
            // or a repeated Dispose, releases nothing twice.
            if (_hVF != IntPtr.Zero)
            {
                _shimmy.ReferenceCounted_release(_hVF);
                _hVF = IntPtr.Zero;
                _eng = null;

                // Pairs with the onNewRef call in the constructor, so every wrapper releases its
                // reference on the shared Shimmy exactly once.
                _shimmy.onReleaseRef();
                _shimmy = null;

                // This removes exactly the amount added in the constructor. Resetting it to zero
                // keeps a later call from removing it a second time.
                if (_cbMemoryPressure > 0)
                {
                    GC.RemoveMemoryPressure(_cbMemoryPressure);
                    _cbMemoryPressure = 0;
                }
            }
        }

        /// <summary>
        /// Release the underlying resources
        /// </summary>
        public void Dispose()
        {
            // The handle is already released here, so finalization is suppressed to skip a
            // redundant cleanup pass.
            cleanup(); GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Wrapper for the native sequenceNumber property
        /// </summary>
        public uint sequenceNumber
        {
            get
            {
                return _shimmy.VideoFrame_sequenceNumber_get(_hVF);
            }
        }

        /// <summary>
        /// Wrapper for the native timestamp property
        /// </summary>
        public double timestamp
        {
            get
            {
                return _shimmy.VideoFrame_timestamp_get(_hVF);
            }
        }

        /// <summary>
        /// Wrapper for the native format property
        /// </summary>
        public FrameFormat format
        {
            get
            {
                return (FrameFormat)_shimmy.VideoFrame_format_get(_hVF);
            }
        }

        /// <summary>
        /// Wrapper for the native width property
        /// </summary>
        public uint width
        {
            get
            {
                return _shimmy.VideoFrame_width_get(_hVF);
            }
        }

        /// <summary>
        /// Wrapper for the native height property
        /// </summary>
        public uint height
        {
            get
            {
                return _shimmy.VideoFrame_height_get(_hVF);
            }
        }

        /// <summary>
        /// Wrapper for the native widthStep property
        /// </summary>
        public uint widthStep
        {
            get
            {
                return _shimmy.VideoFrame_widthStep_get(_hVF);
            }
        }

        /// <summary>
        /// Wrapper for the native method
        /// </summary>
        /// <param name="imgPath"></param>
        /// <param name="quality"></param>
        public void saveAsJPEG(string imgPath, int quality)
        {
            _shimmy.VideoFrame_saveAsJPEG(_hVF, imgPath, quality);
            _eng.throwIfError();
        }

        /// <summary>
        /// Wrapper for the native data property
        /// </summary>
        public IntPtr data
        {
            get
            {
                return _shimmy.VideoFrame_data_get(_hVF);
            }
        }

        internal IntPtr innerHandle
        {
            get
            {
                return _hVF;
            }
        }

        /// <summary>
        /// The engine and Shimmy are kept so property reads and error checks can reach the native
        /// side for as long as the frame is alive.
        /// </summary>
        public VideoFrameImpl(SimpleLPRImpl engine, Shimmy shimmy, IntPtr hVF)
        {
            _eng = engine;
            _shimmy = shimmy;
            _hVF = hVF;            
            _shimmy.onNewRef();

            // Both factors are widened to long before multiplying so the uint product cannot wrap.
            // For example, widthStep 5760 times height 1080 gives 6,220,800 bytes reported to the
            // GC.
            _cbMemoryPressure = (long)_shimmy.VideoFrame_widthStep_get(_hVF) * (long)_shimmy.VideoFrame_height_get(_hVF);

            // GC.AddMemoryPressure rejects values of zero or less, so an empty or zero-sized frame
            // reports nothing. Cleanup then skips the matching removal.
            if (_cbMemoryPressure > 0)
            {
                GC.AddMemoryPressure(_cbMemoryPressure);
            }
        }

        ~VideoFrameImpl()
        {
            cleanup();
        }
    }
}

namespace SimpleLPR3
{
    using Shimmy = global::SimpleLPR3.detail.Shimmy;

    /// <summary>
    /// Wrapper for a native video source
    /// </summary>
    sealed class VideoSourceImpl : IVideoSource, IDisposable
    {
        private Shimmy _shimmy = null;
        private SimpleLPRImpl _eng = null;
        private IntPtr _hVS = IntPtr.Zero;

        // Destructor helper
        private void cleanup()
        {
            if (_hVS != IntPtr.Zero)
            {
                _shimmy.ReferenceCounted_release(_hVS);
                _hVS = IntPtr.Zero;
                _eng = null;

                _shimmy.onReleaseRef();
                _shimmy = null;
            }
        }

        /// <summary>
        /// Release the underlying resources
        /// </summary>
        public void Dispose()
        {
            cleanup(); GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The engine is only consulted after a failed call, so successful calls never touch the
        /// error state.
        /// </summary>
        private void check(bool bResult)
        {
            if (!bResult)
            {
                _eng.throwIfError();
            }
        }

        /// <summary>
        /// Wrapper for the native isLiveSource property
        /// </summary>
        public bool isLiveSource
        {
            get
            {
                // Any non-zero native value maps to true.
                return Convert.ToBoolean(_shimmy.VideoSource_isLiveSource_get(_hVS));
            }
        }

        /// <summary>
        /// Wrapper for the native state property
        /// </summary>
        public VideoSourceState state
        {
            get
            {
                return (VideoSourceState)_shimmy.VideoSource_state_get(_hVS);
            }
        }

        /// <summary>
        /// Wrapper for the native nextFrame method
        /// </summary>
        /// <returns></returns>
        public IVideoFrame nextFrame()
        {
            var hVF = _shimmy.VideoSource_nextFrame_get(_hVS);

            // A zero handle means no frame. If throwIfError does not throw, the caller gets null
            // instead of a frame.
            if (hVF == IntPtr.Zero)
            {
                _eng.throwIfError();
                return null;
            }
            else
            {
                // The new frame takes its own reference on Shimmy and registers memory pressure
                // for its pixel buffer.
                return new VideoFrameImpl(_eng, _shimmy, hVF);
            }
        }

        /// <summary>
        /// Wrapper for the native reconnect method
        /// </summary>
        public void reconnect()
        {
            var iResult = _shimmy.VideoSource_reconnect(_hVS);

            // Only a return value of exactly 1 counts as success. Any other value sends control to
            // the engine's error check.
            check(iResult == 1); // 1 == success
        }

        public VideoSourceImpl(SimpleLPRImpl engine, Shimmy shimmy, IntPtr hVS)
        {
            _eng = engine;
            _shimmy = shimmy;
            _hVS = hVS;

            // Balanced by onReleaseRef in cleanup.
            _shimmy.onNewRef();
        }

        ~VideoSourceImpl()
        {
            cleanup();
        }
    }
}

namespace SimpleLPR3
{
    using Shimmy = global::SimpleLPR3.detail.Shimmy;

    /// <summary>
    /// Wrapper for the native Processor
    /// </summary>
    sealed class ProcessorImpl : IProcessor, IDisposable
    {
        private Shimmy _shimmy = null;
        private SimpleLPRImpl _eng = null;
        private IntPtr _hProc = IntPtr.Zero;

        // Destructor helper
        private void cleanup()
        {
            if (_hProc != IntPtr.Zero)
            {
                _shimmy.ReferenceCounted_release(_hProc);
                _hProc = IntPtr.Zero;
                _eng = null;

                _shimmy.onReleaseRef();
                _shimmy = null;
            }
        }

        /// <summary>
        /// Release the underlying resources
        /// </summary>
        public void Dispose()
        {
            cleanup(); GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The engine is only consulted after a failed call, so successful calls never touch the
        /// error state.
        /// </summary>
        private void check(bool bResult)
        {
            if (!bResult)
            {
                _eng.throwIfError();
            }
        }

        /// <summary>
        /// Wrapper for the native numSupportedCountries property
        /// </summary>
        public uint numSupportedCountries
        {
            get
            {
                return _shimmy.Processor_numSupportedCountries_get(_hProc);
            }
        }

        /// <summary>
        /// Wrapper for the native contrastSensitivityFactor property
        /// </summary>
        public float contrastSensitivityFactor
        {
            get
            {
                return _shimmy.Processor_contrastSensitivityFactor_get(_hProc);
            }
            set
            {
                int iResult = _shimmy.Processor_contrastSensitivityFactor_set(_hProc, value);
                // The native setter reports success with a positive value. Zero or less is routed
                // to the engine's error check.
                check(iResult > 0);
            }
        }

        /// <summary>
        /// Wrapper for the native plateRegionDetectionEnabled property
        /// </summary>
        public bool plateRegionDetectionEnabled
        {
            get
            {
                return _shimmy.Processor_plateRegionDetectionEnabled_get(_hProc) > 0;
            }
            set
            {
                // The native side takes an integer flag, so true is passed as 1 and false as 0.
                _shimmy.Processor_plateRegionDetectionEnabled_set(_hProc, value == true ? 1 : 0);
            }
        }

        /// <summary>
        /// Wrapper for the native cropToPlateRegionEnabled property
        /// </summary>
        public bool cropToPlateRegionEnabled
        {
            get
            {
                return _shimmy.Processor_cropToPlateRegionEnabled_get(_hProc) > 0;
            }
            set
            {
                _shimmy.Processor_cropToPlateRegionEnabled_set(_hProc, value == true ? 1 : 0);
            }
        }

        /// <summary>
        /// Wrapper for the native countryCode method
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public string get_countryCode(uint id)
        {
            string code;

            int iResult = _shimmy.Processor_countryCode_get(_hProc, id, out code);
            check(iResult > 0);

            return code;
        }

        /// <summary>
        /// Wrapper for the native countryWeight method
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public float get_countryWeight(uint id)
        {
            float weight;

            int iResult = _shimmy.Processor_countryFromIdWeight_get(_hProc, id, out weight);
            check(iResult > 0);

            return weight;
        }

        /// <summary>
        /// Wrapper for the native countryWeight method
        /// </summary>
        /// <param name="id"></param>
        /// <param name="val"></param>
        public void set_countryWeight(uint id, float val)
        {
            int iResult = _shimmy.Processor_countryFromIdWeight_set(_hProc, id, val);
            check(iResult > 0);
        }

        /// <summary>
        /// Wrapper for the native countryWeight method
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public float get_countryWeight(string id)
        {
            float weight;

            int iResult = _shimmy.Processor_countryFromStringWeight_get(_hProc, id, out weight);
            check(iResult > 0);

            return weight;
        }

        /// <summary>
        /// Wrapper for the native countryWeight method
        /// </summary>
        /// <param name="id"></param>
        /// <param name="val"></param>
        public void set_countryWeight(string id, float val)
        {
            int iResult = _shimmy.Processor_countryFromStringWeight_set(_hProc, id, val);
            check(iResult > 0);
        }

        /// <summary>
        /// Wrapper for the native realizeCountryWeights method
        /// </summary>
        public void realizeCountryWeights()
        {
            // Must follow the set_countryWeight calls for new weights to take effect in the native
            // processor. A non-positive result goes to the error check.
            int iResult = _shimmy.Processor_realizeCountryWeights(_hProc);
            check(iResult > 0);
        }

        /// <summary>
        /// Wrapper for the native analyze_buffer method
        /// </summary>
        /// <param name="pImgData"></param>
        /// <param name="widthStep"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        public List<Candidate> analyze(IntPtr pImgData, uint widthStep, uint width, uint height)
        {
            var hCds = _shimmy.Processor_analyzeBuffer(_hProc, pImgData, widthStep, width, height);
            // A zero handle means the analysis failed, and the engine error is raised before a
            // list is wrapped.
            check(hCds != IntPtr.Zero);

            return new NativeCandidatesList(_eng, _shimmy, hCds);
        }

        /// <summary>
        /// Wrapper for the native analyze_buffer_C3 method
        /// </summary>
        /// <param name="pImgData"></param>
        /// <param name="widthStep"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="fWeight0"></param>
        /// <param name="fWeight1"></param>
        /// <param name="fWeight2"></param>
        /// <returns></returns>
        public List<Candidate> analyze_C3(IntPtr pImgData, uint widthStep, uint width, uint height, float fWeight0, float fWeight1, float fWeight2)
        {
            var hCds = _shimmy.Processor_analyzeBuffer_C3(_hProc, pImgData, widthStep, width, height, fWeight0, fWeight1, fWeight2);
            check(hCds != IntPtr.Zero);

            return new NativeCandidatesList(_eng, _shimmy, hCds);
        }

        /// <summary>
        /// Wrapper for the native analyze_buffer_C4 method
        /// </summary>
        /// <param name="pImgData"></param>
        /// <param name="widthStep"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="fWeight0"></param>
        /// <param name="fWeight1"></param>
        /// <param name="fWeight2"></param>
        /// <returns></returns>
        public List<Candidate> analyze_C4(IntPtr pImgData, uint widthStep, uint width, uint height, float fWeight0, float fWeight1, float fWeight2)
        {
            var hCds = _shimmy.Processor_analyzeBuffer_C4(_hProc, pImgData, widthStep, width, height, fWeight0, fWeight1, fWeight2);
            check(hCds != IntPtr.Zero);

            return new NativeCandidatesList(_eng, _shimmy, hCds);
        }

        /// <summary>
        /// Wrapper for the native analyze_image method
        /// </summary>
        /// <param name="imgData"></param>
        /// <returns></returns>
        public List<Candidate> analyze(byte[] imgData)
        {
            var hCds = IntPtr.Zero;

            // The array is pinned so the GC cannot move it while native code reads through the raw
            // pointer.
            var handle = GCHandle.Alloc(imgData, GCHandleType.Pinned);

            try
            {
                var pData = handle.AddrOfPinnedObject();

                // The length passed is the whole array, so the native side sees every encoded
                // byte.
                hCds = _shimmy.Processor_analyzeEncImage(_hProc, pData, (uint)imgData.GetLength(0));
                check(hCds != IntPtr.Zero);
            }
            finally
            {
                // Unpinning happens in finally, so the array is released even when check throws.
                handle.Free();
            }

            return new NativeCandidatesList(_eng, _shimmy, hCds);
        }

        /// <summary>
        /// Wrapper for the native analyze_image method
        /// </summary>
        /// <param name="imgStream"></param>
        /// <returns></returns>
        public List<Candidate> analyze(System.IO.Stream imgStream)
        {
            byte[] buffer = null;
            using (var ms = new System.IO.MemoryStream())
            {
                // Copies from the stream's current position to its end. The whole encoded image is
                // buffered in memory before analysis.
                imgStream.CopyTo(ms);
                buffer = ms.ToArray();
            }


            return analyze(buffer);
        }

        /// <summary>
        /// Wrapper for the native analyze_file method
        /// </summary>
        /// <param name="imgPath"></param>
        /// <returns></returns>
        public List<Candidate> analyze(string imgPath)
        {
            var hCds = _shimmy.Processor_analyzeFile(_hProc, imgPath);
            check(hCds != IntPtr.Zero);

            return new NativeCandidatesList(_eng, _shimmy, hCds);
        }

        /// <summary>
        /// Wrapper for the native Processor_analyzeVideoFrame
        /// </summary>
        /// <param name="frame"></param>
        /// <returns></returns>
        public List<Candidate> analyze(IVideoFrame frame)
        {
            // If it's not native frame, try to use the underlying buffer
            VideoFrameImpl nativeFrame = frame as VideoFrameImpl;

            // Use the buffer
            if (nativeFrame == null)
            {
                // Frames not produced by a native video source are read through their raw buffer.
                // Only GRAY8 and BGR24 layouts are accepted here.
                switch (frame.format)
                {
                    case FrameFormat.FRAME_FORMAT_GRAY8:
                        // Single-channel grey data goes straight to the plain buffer analysis.
                        return analyze(frame.data, frame.widthStep, frame.width, frame.height);
                    case FrameFormat.FRAME_FORMAT_BGR24:
                        // Non-native BGR24 frames go through the three-channel path. The weights
                        // are listed in byte order (blue, green, red) and sum to 1.0, so a pixel
                        // with B=0, G=0, R=255 contributes about 76 to the grey value.
                        return analyze_C3(frame.data, frame.widthStep, frame.width, frame.height, 0.114f, 0.587f, 0.299f);
                    default:
                        // Any other format is rejected before native code is reached.
                        throw new System.ArgumentException(String.Format("Unsupported format '{0}'", frame.format.ToString()), "frame");
                }
            }

            // If it is native frame use the internal handle
            var hCds = _shimmy.Processor_analyzeVideoFrame(_hProc, nativeFrame.innerHandle);
            // Native frames are passed by handle, which avoids copying their pixel data.
            check(hCds != IntPtr.Zero);

            return new NativeCandidatesList(_eng, _shimmy, hCds);
        }

        /// <summary>
        /// Wrapper for the native Processor_analyzeVideoFrame with ROI
        /// </summary>
        /// <param name="frame"></param>
        /// <param name="roi"></param>
        /// <returns></returns>
        public List<Candidate> analyze(IVideoFrame frame, System.Drawing.Rectangle roi)
        {
            VideoFrameImpl nativeFrame = frame as VideoFrameImpl;

            // The ROI overload has no buffer fallback. It needs a frame that came from an
            // IVideoSource.
            if (nativeFrame == null)
            {
                throw new ArgumentException("The provided frame has not been acquired from an IVideoSource");
            }

            // The System.Drawing rectangle is copied field by field into the native rectangle
            // layout.
            var nativeROI = new Shimmy.SIMPLELPR_Rect()
            {
                left = roi.X,
                top = roi.Y,
                width = roi.Width,
                height = roi.Height
            };

            var hCds = _shimmy.Processor_analyzeVideoFrame(_hProc, nativeFrame.innerHandle, nativeROI);
            check(hCds != IntPtr.Zero);

            return new NativeCandidatesList(_eng, _shimmy, hCds);
        }

        public ProcessorImpl(SimpleLPRImpl engine, Shimmy shimmy, IntPtr hProc)
        {
            _eng = engine;
            _shimmy = shimmy;
            _hProc = hProc;
            // Balanced by onReleaseRef in cleanup.
            _shimmy.onNewRef();
        }

        ~ProcessorImpl()
        {
            cleanup();
        }
    }
}

namespace SimpleLPR3
{
    using Shimmy = global::SimpleLPR3.detail.Shimmy;
    using System;

    /// <summary>
    /// Wrapper for native processor pool result
    /// </summary>
    sealed class ProcessorPoolResultImpl : IProcessorPoolResult, IDisposable
    {
        private Shimmy _shimmy = null;
        private SimpleLPRImpl _eng = null;
        private IntPtr _hResult = IntPtr.Zero;
        private uint _requestId = 0;
        private Lazy<List<Candidate>> _cachedCandidates;

        // Destructor helper
        private void cleanup()
        {
            if (_hResult != IntPtr.Zero)
            {
                _shimmy.ReferenceCounted_release(_hResult);
                _hResult = IntPtr.Zero;
                // The lazy list is only disposed if it was created, so cleanup never triggers a
                // native candidates fetch.
                if (_cachedCandidates.IsValueCreated)
                {
                    // A plain empty List is not disposable, so only a NativeCandidatesList is
                    // released here.
                    var disposable = _cachedCandidates.Value as IDisposable;
                    if (disposable != null)
                    {
                        disposable.Dispose();
                    }
                }
                _eng = null;

                _shimmy.onReleaseRef();
                _shimmy = null;
            }
        }

        /// <summary>
        /// Release the underlying resources
        /// </summary>
        public void Dispose()
        {
            cleanup(); GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Wrapper for the native streamId property
        /// </summary>
        public Int32 streamId
        {
            get
            {
                return _shimmy.ProcessorPoolResult_streamId_get(_hResult);
            }
        }

        /// <summary>
        /// Wrapper for the native requestId property
        /// </summary>
        public UInt32 requestId
        {
            get
            {
                return _requestId;
            }
            set
            {
                _requestId = value;
            }
        }

        /// <summary>
        /// Wrapper for the native timestamp property
        /// </summary>
        public double timestamp
        {
            get
            {
                return _shimmy.ProcessorPoolResult_timestamp_get(_hResult);
            }
        }

        /// <summary>
        /// Returns an exception if the native errorInfo handle is non-zero,
        /// or null otherwise
        /// </summary>
        public Exception errorInfo
        {
            get
            {
                // Each read fetches a fresh error handle and releases it before returning, so each
                // call builds a new Exception.
                var hErrInfo = _shimmy.ProcessorPoolResult_errorInfo_get(_hResult);

                if (hErrInfo != IntPtr.Zero)
                {
                    Exception exception;

                    try
                    {

                        // Code and description are copied out before the handle is released in
                        // finally.
                        var code = _shimmy.ErrorInfo_errorCode_get(hErrInfo);
                        var desc = _shimmy.ErrorInfo_description_get(hErrInfo);

                        exception = new Exception(String.Format("Error {0}: {1}", code, desc));
                    }
                    finally
                    {
                        _shimmy.ReferenceCounted_release(hErrInfo);
                    }

                    return exception;
                }

                return null;
            }
        }

        /// <summary>
        /// Wrapper for the native candidates property
        /// </summary>
        public List<Candidate> candidates
        {
            get
            {
                return _cachedCandidates.Value;
            }
        }

        internal IntPtr innerHandle
        {
            get
            {
                return _hResult;
            }
        }

        public ProcessorPoolResultImpl(SimpleLPRImpl engine, Shimmy shimmy, IntPtr hResult)
        {
            _eng = engine;
            _shimmy = shimmy;
            _hResult = hResult;
            // The request id is read once at construction. The setter changes only this managed
            // copy.
            _requestId = _shimmy.ProcessorPoolResult_requestId_get(_hResult);
            // The candidates are converted on first access and then reused. isThreadSafe ensures
            // concurrent readers build only one list.
            _cachedCandidates = new Lazy<List<Candidate>>(
                () => 
                {
                    var hCds = _shimmy.ProcessorPoolResult_candidates_get(_hResult);

                    if (hCds != IntPtr.Zero)
                    {
                        // The returned list owns its own native reference, which is released when
                        // this result is cleaned up.
                        return new NativeCandidatesList(_eng, _shimmy, hCds);
                    }

                    // When the native result has no candidates handle, callers get an empty list
                    // instead of null.
                    return new List<Candidate>();
                },
                isThreadSafe:true);
            // Balanced by onReleaseRef in cleanup.
            _shimmy.onNewRef();
        }

        ~ProcessorPoolResultImpl()
        {
            cleanup();
        }
    }
}
