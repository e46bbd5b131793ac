using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO.Compression;

using Concurrent = System.Collections.Concurrent;

namespace SimpleLPR3
{
  //-------------------------------------------------------------------------------
  // Processor pool
  //-------------------------------------------------------------------------------
  internal sealed class ProcessorPoolImpl : IProcessorPool
  {

    private detail.Shimmy _shimmy = null;
    private SimpleLPRImpl _eng = null;
    private IntPtr _hProcessorPool = IntPtr.Zero;


    private long _nextInternalRequestId = -1;
    private Concurrent.ConcurrentDictionary<long, WorkItem> _workItems = 
      new Concurrent.ConcurrentDictionary<long, WorkItem>();


    private class WorkItem
    {
      public uint RequestId { get; set; }
      public GCHandle? PinnedHandle { get; set; }
    }

    public void Dispose()
    {
      cleanup();
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Runs from both Dispose and the finalizer; the zero handle check makes a second call do
    /// nothing.
    /// </summary>
    private void cleanup()
    {
      if (_hProcessorPool != IntPtr.Zero)
      {
        // The native reference is released before the shimmy reference is dropped, because the
        // release goes through the shimmy.
        _shimmy.ReferenceCounted_release(_hProcessorPool);
        _hProcessorPool = IntPtr.Zero;
        _eng = null;
        _shimmy.onReleaseRef();
        _shimmy = null;

        // Clean up any potential pinned handles left
        foreach (WorkItem w in _workItems.Values)
        {
          if (w.PinnedHandle != null)
          {
            if (((GCHandle)w.PinnedHandle).IsAllocated)
            {
              ((GCHandle)w.PinnedHandle).Free();
            }
          }
        }
        // Clearing prevents a later poll from matching stale entries.
        _workItems.Clear();
      }
    }


    private void check(Boolean bResult)
    {
      // Native calls report failure by a non-positive return; throwIfError turns the engine's
      // pending error into an exception.
      if (!bResult)
        _eng.throwIfError();
    }

    public uint numSupportedCountries {
      get
      {
        return _shimmy.ProcessorPool_numSupportedCountries_get(_hProcessorPool);
      }
    }

    public float contrastSensitivityFactor
    {
      get
      {
        return _shimmy.ProcessorPool_contrastSensitivityFactor_get(_hProcessorPool);
      }
      set
      {
        int ret = _shimmy.ProcessorPool_contrastSensitivityFactor_set(_hProcessorPool, value);
        check(ret > 0);
      }
    }

    public bool plateRegionDetectionEnabled
    {
      get
      {
        return _shimmy.ProcessorPool_plateRegionDetectionEnabled_get(_hProcessorPool) > 0;
      }
      set
      {
        _shimmy.ProcessorPool_plateRegionDetectionEnabled_set(_hProcessorPool, value ? 1 : 0);
      }
    }

    public bool cropToPlateRegionEnabled
    {
      get
      {
        return _shimmy.ProcessorPool_cropToPlateRegionEnabled_get(_hProcessorPool) > 0;
      }
      set
      {
        _shimmy.ProcessorPool_cropToPlateRegionEnabled_set(_hProcessorPool, value ? 1 : 0);
      }
    }


    /// <summary>
    /// The id is presumably in the range 0 to numSupportedCountries - 1; out of range ids fail and
    /// are raised through check.
    /// </summary>
    public string get_countryCode(uint id)
    {
      string tmp; 
      int ret = _shimmy.ProcessorPool_countryCode_get(_hProcessorPool, id, out tmp);
      check(ret > 0);
      return tmp;
    }

    public float get_countryWeight(uint id)
    {
      float tmp;
      int ret = _shimmy.ProcessorPool_countryFromIdWeight_get(_hProcessorPool, id, out tmp);
      check(ret > 0);
      return tmp;
    }

    public void set_countryWeight(uint id, float val)
    {
      int ret = _shimmy.ProcessorPool_countryFromIdWeight_set(_hProcessorPool, id, val);
      check(ret > 0);
    }

    public float get_countryWeight(string id)
    {
      float tmp;
      int ret = _shimmy.ProcessorPool_countryFromStringWeight_get(_hProcessorPool, id, out tmp);
      check(ret > 0);
      return tmp;
    }

    public void set_countryWeight(string id, float val)
    {
      int ret = _shimmy.ProcessorPool_countryFromStringWeight_set(_hProcessorPool, id, val);
      check(ret > 0);
    }

    /// <summary>
    /// Weight changes made through the setters are applied by this call.
    /// </summary>
    public void realizeCountryWeights()
    {
      int ret = _shimmy.ProcessorPool_realizeCountryWeights(_hProcessorPool);
      check(ret > 0);
    }



    public bool launchAnalyze(int streamId, uint requestId, double timestampInSec, int timeoutInMs, string imgPath)
    {
      // The counter starts at -1 so the first id is 0. The cast keeps only the low 32 bits, so
      // after 4,294,967,296 requests ids repeat; a repeat only collides if an earlier request with
      // the same id is still in the dictionary, in which case the indexer silently replaces it.
      uint internalId = (uint)System.Threading.Interlocked.Increment(ref _nextInternalRequestId); // NOTE: This will overflow to zero after 4,294,967,295
      // The entry must exist before the native call, because the native side may finish and be
      // polled on another thread before this method returns.
      _workItems[internalId] = new WorkItem { RequestId = requestId, PinnedHandle = null };

      bool bRet = (_shimmy.ProcessorPool_launchAnalyzeFile(_hProcessorPool, streamId, internalId, timestampInSec, timeoutInMs, imgPath) > 0);
      if (!bRet)
      {
        // Without an asynchronous call back we cannot leave an entry in this dictionary. 
        // 1) if we leave one it might never get used/removed with no indication that there is a problem;
        // 2) it would be fetched at some later point in time (perhaps immediately) if application overflows the id counter and reuses an id. And begin weird behaviour. 
        WorkItem tmp;
        _workItems.TryRemove(internalId, out tmp);
      }
      check(bRet);
      return bRet;
    }

    public bool launchAnalyze(int streamId, uint requestId, int timeoutInMs, IVideoFrame frame)
    {
      // Only frames created by this library carry a native handle that can be passed to the
      // engine.
      VideoFrameImpl? frm = frame as VideoFrameImpl;
      if (frm == null)
#pragma warning disable S3928 // Parameter names used into ArgumentException constructors should match an existing one
        throw new ArgumentException("The provided frame has not been acquired from an IVideoSource");
#pragma warning restore S3928 // Parameter names used into ArgumentException constructors should match an existing one
      uint internalId = (uint)System.Threading.Interlocked.Increment(ref _nextInternalRequestId); // NOTE: This will overflow to zero after 4,294,967,295
      _workItems[internalId] = new WorkItem { RequestId = requestId, PinnedHandle = null };

      bool bRet = (_shimmy.ProcessorPool_launchAnalyzeVideoFrame(_hProcessorPool, streamId, internalId, timeoutInMs, frm.innerHandle) > 0);
      if (!bRet)
      {
        // Without an asynchronous call back we cannot leave an entry in this dictionary. 
        // 1) if we leave one it might never get used/removed with no indication that there is a problem;
        // 2) it would be fetched at some later point in time (perhaps immediately) if application overflows the id counter and reuses an id. And begin weird behaviour. 
        WorkItem tmp;
        _workItems.TryRemove(internalId, out tmp);
      }
      check(bRet);
      return bRet;
    }

    public bool launchAnalyze(int streamId, uint requestId, int timeoutInMs, IVideoFrame frame, System.Drawing.Rectangle roi)
    {
      VideoFrameImpl? frm = frame as VideoFrameImpl;
      if (frm == null)
#pragma warning disable S3928 // Parameter names used into ArgumentException constructors should match an existing one
        throw new ArgumentException("The provided frame has not been acquired from an IVideoSource");
#pragma warning restore S3928 // Parameter names used into ArgumentException constructors should match an existing one
      // The managed rectangle is copied field by field into the native layout: X to left, Y to
      // top.
      detail.Shimmy.SIMPLELPR_Rect region = new detail.Shimmy.SIMPLELPR_Rect { left = roi.X, top = roi.Y, width = roi.Width, height = roi.Height };
      uint internalId = (uint)System.Threading.Interlocked.Increment(ref _nextInternalRequestId); // NOTE: This will overflow to zero after 4,294,967,295
      _workItems[internalId] = new WorkItem { RequestId = requestId, PinnedHandle = null };

      bool bRet = (_shimmy.ProcessorPool_launchAnalyzeVideoFrame(_hProcessorPool, streamId, internalId, timeoutInMs, frm.innerHandle, region) > 0);
      if (!bRet)
      {
        // Without an asynchronous call back we cannot leave an entry in this dictionary. 
        // 1) if we leave one it might never get used/removed with no indication that there is a problem;
        // 2) it would be fetched at some later point in time (perhaps immediately) if application overflows the id counter and reuses an id. And begin weird behaviour. 
        WorkItem tmp;
        _workItems.TryRemove(internalId, out tmp);
      }
      check(bRet);
      return bRet;
    }

    public bool launchAnalyze(int streamId, uint requestId, double timestampInSec, int timeoutInMs, byte[] imgData)
    {
      uint internalId = (uint)System.Threading.Interlocked.Increment(ref _nextInternalRequestId); // NOTE: This will overflow to zero after 4,294,967,295

      // IMPORTANT NOTE
      // To be able to dispatch the memory directly we need to pin it with a GCHandle that we keep alive for the duration
      // of the processing (which is naturally async), otherwise it could be moved by the GC with bad consequences.
      GCHandle hDataPinned = GCHandle.Alloc(imgData, GCHandleType.Pinned);
      _workItems[internalId] = new WorkItem { RequestId = requestId, PinnedHandle = hDataPinned };

      bool bRet = _shimmy.ProcessorPool_launchAnalyzeEncImage(_hProcessorPool, streamId, internalId, timestampInSec, timeoutInMs, hDataPinned.AddrOfPinnedObject(), (uint)imgData.Length) > 0;
      if (!bRet)
      {
        WorkItem w;
        _workItems.TryRemove(internalId, out w);
        // The entry was added just above on this thread, so after TryRemove w is expected to hold
        // it; the handle is freed right away because the native side did not accept the buffer.
        if (w.PinnedHandle != null)
        {
          GCHandle h = (GCHandle)w.PinnedHandle;
          h.Free();
        }
      }
      check(bRet);
      return bRet;
    }

    public bool launchAnalyze(int streamId, uint requestId, double timestampInSec, int timeoutInMs, System.IO.Stream imgStream)
    {
      using (var memoryStream = new System.IO.MemoryStream())
      {
        // The stream is copied in full into a managed array so the pinned byte array overload can
        // own the memory for the async lifetime of the request.
        imgStream.CopyTo(memoryStream);
        return launchAnalyze(streamId, requestId, timestampInSec, timeoutInMs, memoryStream.ToArray());
      }
    }


    public bool launchAnalyze(int streamId, uint requestId, double timestampInSec, int timeoutInMs, IntPtr pImgData, uint widthStep, uint width, uint height)
    {
      uint internalId = (uint)System.Threading.Interlocked.Increment(ref _nextInternalRequestId); // NOTE: This will overflow to zero after 4,294,967,295
      _workItems[internalId] = new WorkItem { RequestId = requestId, PinnedHandle = null };

      // The raw buffer is not pinned or copied here, so the caller must keep pImgData valid until
      // the matching result has been polled.
      bool bRet = (_shimmy.ProcessorPool_launchAnalyzeBuffer(_hProcessorPool, streamId, internalId, timestampInSec, timeoutInMs, pImgData, widthStep, width, height) > 0);
      if (!bRet)
      {
        // Without an asynchronous call back we cannot leave an entry in this dictionary. 
        // 1) if we leave one it might never get used/removed with no indication that there is a problem;
        // 2) it would be fetched at some later point in time (perhaps immediately) if application overflows the id counter and reuses an id. And begin weird behaviour. 
        WorkItem tmp;
        _workItems.TryRemove(internalId, out tmp);
      }
      check(bRet);
      return bRet;
    }

    /// <summary>
    /// The three weights are passed unchanged to the native side along with the 3 channel buffer.
    /// </summary>
    public bool launchAnalyze_C3(int streamId, uint requestId, double timestampInSec, int timeoutInMs, IntPtr pImgData, uint widthStep, uint width, uint height, float fWeight0, float fWeight1, float fWeight2)
    {
      uint internalId = (uint)System.Threading.Interlocked.Increment(ref _nextInternalRequestId); // NOTE: This will overflow to zero after 4,294,967,295
      _workItems[internalId] = new WorkItem { RequestId = requestId, PinnedHandle = null };

      bool bRet = (_shimmy.ProcessorPool_launchAnalyzeBuffer_C3(_hProcessorPool, streamId, internalId, timestampInSec, timeoutInMs, pImgData, widthStep, width, height, fWeight0, fWeight1, fWeight2) > 0);
      if (!bRet)
      {
        // Without an asynchronous call back we cannot leave an entry in this dictionary. 
        // 1) if we leave one it might never get used/removed with no indication that there is a problem;
        // 2) it would be fetched at some later point in time (perhaps immediately) if application overflows the id counter and reuses an id. And begin weird behaviour. 
        WorkItem tmp;
        _workItems.TryRemove(internalId, out tmp);
      }
      check(bRet);
      return bRet;
    }

    public bool launchAnalyze_C4(int streamId, uint requestId, double timestampInSec, int timeoutInMs, IntPtr pImgData, uint widthStep, uint width, uint height, float fWeight0, float fWeight1, float fWeight2)
    {
      uint internalId = (uint)System.Threading.Interlocked.Increment(ref _nextInternalRequestId); // NOTE: This will overflow to zero after 4,294,967,295
      _workItems[internalId] = new WorkItem { RequestId = requestId, PinnedHandle = null };

      bool bRet = (_shimmy.ProcessorPool_launchAnalyzeBuffer_C4(_hProcessorPool, streamId, internalId, timestampInSec, timeoutInMs, pImgData, widthStep, width, height, fWeight0, fWeight1, fWeight2) > 0);
      if (!bRet)
      {
        // Without an asynchronous call back we cannot leave an entry in this dictionary. 
        // 1) if we leave one it might never get used/removed with no indication that there is a problem;
        // 2) it would be fetched at some later point in time (perhaps immediately) if application overflows the id counter and reuses an id. And begin weird behaviour. 
        WorkItem tmp;
        _workItems.TryRemove(internalId, out tmp);
      }
      check(bRet);
      return bRet;
    }



    public IProcessorPoolResult? pollNextResult(int streamId, int timeoutInMs)
    {
      nint h = _shimmy.ProcessorPool_pollNextResult(_hProcessorPool, streamId, timeoutInMs);
      // A zero handle may mean a timeout rather than an error; check only throws if the engine
      // reports an error, otherwise null is returned.
      check(h != nint.Zero);
      if (h == nint.Zero)
        return null;

      ProcessorPoolResultImpl ret = new ProcessorPoolResultImpl(_eng, _shimmy, h);
      WorkItem w;
      // The native result carries the internal id, not the caller's; the entry is removed here so
      // each internal id maps back to exactly one caller request id.
      if (!_workItems.TryRemove(ret.requestId, out w))
      {
        // The result is disposed before throwing so its native reference and shimmy reference
        // count are not leaked.
        ret.Dispose();
        throw new Exception("Internal work item not found");
      }
      // Overwrites the internal id with the caller's request id, so callers only ever see the ids
      // they passed in.
      ret.requestId = w.RequestId;

      // If it was a file then we dont want to free here since SIMPLELPR_ProcessorPoolResult_free will
      // free the memory and we DONT want that since thats our buffer not the lib's.
      // This is the handling when coming from fetching a buffer or encoded memory from the pool.
      if (w.PinnedHandle != null)
      {
        if (((GCHandle)w.PinnedHandle).IsAllocated)
        {
          ((GCHandle)w.PinnedHandle).Free();
        }
      }

      return ret;
    }


    public uint get_ongoingRequestCount(int streamId)
    {
      return _shimmy.ProcessorPool_ongoingRequestCount_get(_hProcessorPool, streamId);
    }


    //-------------------------------------------------------------------------------
    // Constructors and destructors
    //-------------------------------------------------------------------------------
    #region // Constructors and destructors

    public ProcessorPoolImpl(SimpleLPRImpl engine, detail.Shimmy shimmy, nint hProcessorPool)
    {
      _eng = engine;
      _shimmy = shimmy;
      _hProcessorPool = hProcessorPool;
      // Each wrapper adds one reference to the shimmy and cleanup drops it, so the shimmy outlives
      // every live wrapper.
      _shimmy.onNewRef();
    }

    ~ProcessorPoolImpl()
    {
      cleanup();
    }

    #endregion
  }

  //-------------------------------------------------------------------------------
  // Tracked plate candidate
  //-------------------------------------------------------------------------------
  internal sealed class TrackedPlateCandidateImpl : ITrackedPlateCandidate
  {
    private detail.Shimmy _shimmy = null;
    private SimpleLPRImpl _eng = null;
    private IntPtr _hTrackedPlateCandidate = IntPtr.Zero;

    public void Dispose()
    {
      cleanup();
      GC.SuppressFinalize(this);
    }

    private void cleanup()
    {
      if (_hTrackedPlateCandidate != IntPtr.Zero)
      {
        _shimmy.ReferenceCounted_release(_hTrackedPlateCandidate);
        _hTrackedPlateCandidate = IntPtr.Zero;
        _eng = null;
        _shimmy.onReleaseRef();
        _shimmy = null;
      }
    }

    public uint firstDetectionFrameId {
      get
      {
        return _shimmy.TrackedPlateCandidate_firstDetectionFrameId_get(_hTrackedPlateCandidate);
      }
    }

    public double firstDetectionTimestamp
    {
      get
      {
        return _shimmy.TrackedPlateCandidate_firstDetectionTimestamp_get(_hTrackedPlateCandidate);
      }
    }

    public uint newestDetectionFrameId
    {
      get
      {
        return _shimmy.TrackedPlateCandidate_newestDetectionFrameId_get(_hTrackedPlateCandidate);
      }
    }

    public double newestDetectionTimestamp
    {
      get
      {
        return _shimmy.TrackedPlateCandidate_newestDetectionTimestamp_get(_hTrackedPlateCandidate);
      }
    }

    public uint representativeFrameId
    {
      get
      {
        return _shimmy.TrackedPlateCandidate_representativeFrameId_get(_hTrackedPlateCandidate);
      }
    }

    public double representativeTimestamp
    {
      get
      {
        return _shimmy.TrackedPlateCandidate_representativeTimestamp_get(_hTrackedPlateCandidate);
      }
    }

    public Candidate representativeCandidate
    {
      get
      {
        nint hCandidate = _shimmy.TrackedPlateCandidate_representativeCandidate_get(_hTrackedPlateCandidate);
        // A zero handle with no pending error yields a default Candidate instead of throwing.
        if (hCandidate == IntPtr.Zero)
        {
          _eng.throwIfError();
          return new Candidate();
        }

        try
        {
          return ConvertFromNative.cvtCandidate(_shimmy, hCandidate);
        }
        finally
        {
          // cvtCandidate copies the data into a managed Candidate, so the native candidate
          // reference is released in every case, even if conversion throws.
          _shimmy.ReferenceCounted_release(hCandidate);
        }
      }
    }


    public IVideoFrame? representativeThumbnail
    {
      get
      {
        var hThumb = _shimmy.TrackedPlateCandidate_representativeThumbnail_get(_hTrackedPlateCandidate);
        if (hThumb == IntPtr.Zero)
          return null; // Can return null if thumbnails are disabled
        // The frame wrapper takes over the thumbnail handle and releases it on dispose.
        return new VideoFrameImpl(_eng, _shimmy, hThumb);
      }
    }



    //-------------------------------------------------------------------------------
    // Constructors and destructors
    //-------------------------------------------------------------------------------
    #region // Constructors and destructors

    public TrackedPlateCandidateImpl(SimpleLPRImpl engine, detail.Shimmy shimmy, nint hTrackedPlateCandidate)
    {
      _eng = engine;
      _shimmy = shimmy;
      _hTrackedPlateCandidate = hTrackedPlateCandidate;
      _shimmy.onNewRef();
    }

    ~TrackedPlateCandidateImpl()
    {
      cleanup();
    }

    #endregion
  }

  //-------------------------------------------------------------------------------
  // Tracker result
  //-------------------------------------------------------------------------------
  internal sealed class PlateCandidateTrackerResultImpl : IPlateCandidateTrackerResult
  {
    private detail.Shimmy _shimmy = null;
    private SimpleLPRImpl _eng = null;
    private IntPtr _hTrackerResult = IntPtr.Zero;
    /// <summary>
    /// Track lists are built on first access and cached; the true flag makes creation thread safe,
    /// so concurrent readers see the same wrappers.
    /// </summary>
    private Lazy<IReadOnlyList<ITrackedPlateCandidate>> _newTracks;
    private Lazy<IReadOnlyList<ITrackedPlateCandidate>> _closedTracks;

    public void Dispose()
    {
      cleanup();
      GC.SuppressFinalize(this);
    }

    private void cleanup()
    {
      if (_hTrackerResult != IntPtr.Zero)
      {
        // The result handle is released before the track wrappers are disposed; each track holds
        // its own native reference, so order does not affect them.
        _shimmy.ReferenceCounted_release(_hTrackerResult);
        _hTrackerResult = IntPtr.Zero;

        // Only lists that were actually built hold wrappers; checking IsValueCreated avoids
        // forcing native calls during cleanup, which can run from the finalizer.
        if (_newTracks.IsValueCreated)
        {
          foreach (var tc in _newTracks.Value)
            tc.Dispose();
        }
        if (_closedTracks.IsValueCreated)
        {
          foreach (var tc in _closedTracks.Value)
            tc.Dispose();
        }

        _eng = null;
        _shimmy.onReleaseRef();
        _shimmy = null;
      }
    }

    public IReadOnlyList<ITrackedPlateCandidate> NewTracks
    {
      get
      {
        return _newTracks.Value;
      }
    }

    public IReadOnlyList<ITrackedPlateCandidate> ClosedTracks
    {
      get
      {
        return _closedTracks.Value;
      }
    }

    //-------------------------------------------------------------------------------
    // Constructors and destructors
    //-------------------------------------------------------------------------------
    #region // Constructors and destructors

    public PlateCandidateTrackerResultImpl(SimpleLPRImpl engine, detail.Shimmy shimmy, nint hTrackerResult)
    {
      _eng = engine;
      _shimmy = shimmy;
      _hTrackerResult = hTrackerResult;
      _newTracks = new Lazy<IReadOnlyList<ITrackedPlateCandidate>>(() =>
      {
        uint numTracks = _shimmy.PlateCandidateTrackerResult_numNewTracks_get(_hTrackerResult);
        // A zero count yields an empty read only list.
        List<ITrackedPlateCandidate> tracks = new List<ITrackedPlateCandidate>((int)numTracks);
        for (uint i = 0; i < numTracks; i++)
        {
          nint hTrack = _shimmy.PlateCandidateTrackerResult_newTrack_get(_hTrackerResult, i);
          // A zero track handle throws if the engine has an error; otherwise that index is
          // skipped, so the list can be shorter than the count.
          if (hTrack != IntPtr.Zero)
            tracks.Add(new TrackedPlateCandidateImpl(_eng, _shimmy, hTrack));
          else
            _eng.throwIfError();
        }
        return tracks.AsReadOnly();
      }, true);
      _closedTracks = new Lazy<IReadOnlyList<ITrackedPlateCandidate>>(() =>
      {
        uint numTracks = _shimmy.PlateCandidateTrackerResult_numClosedTracks_get(_hTrackerResult);
        List<ITrackedPlateCandidate> tracks = new List<ITrackedPlateCandidate>((int)numTracks);
        for (uint i = 0; i < numTracks; i++)
        {
          nint hTrack = _shimmy.PlateCandidateTrackerResult_closedTrack_get(_hTrackerResult, i);
          if (hTrack != IntPtr.Zero)
            tracks.Add(new TrackedPlateCandidateImpl(_eng, _shimmy, hTrack));
          else
            _eng.throwIfError();
        }
        return tracks.AsReadOnly();
      }, true);
      _shimmy.onNewRef();
    }

    ~PlateCandidateTrackerResultImpl()
    {
      cleanup();
    }

    #endregion
  }

  //-------------------------------------------------------------------------------
  // Plate Candidate Tracker
  //-------------------------------------------------------------------------------
  internal sealed class PlateCandidateTrackerImpl : IPlateCandidateTracker
  {
    private detail.Shimmy _shimmy = null;
    private SimpleLPRImpl _eng = null;
    private IntPtr _hTracker = IntPtr.Zero;

    public void Dispose()
    {
      cleanup();
      GC.SuppressFinalize(this);
    }

    private void cleanup()
    {
      if (_hTracker != IntPtr.Zero)
      {
        _shimmy.ReferenceCounted_release(_hTracker);
        _hTracker = IntPtr.Zero;
        _eng = null;
        _shimmy.onReleaseRef();
        _shimmy = null;
      }
    }

    public IPlateCandidateTrackerResult processFrameCandidates(uint frameId, double timestampInSec, List<Candidate> candidates)
    {
      if (candidates == null)
        throw new ArgumentNullException("candidates");

      // The tracker needs the native collection behind the list, which only lists returned by the
      // analyze methods provide.
      if (!(candidates is INativeObject))
        throw new NotSupportedException("Cannot convert a generic List<Candidate> to a native candidates collection. Use candidates returned directly from the analyze methods.");

      IntPtr hCandidates = ((INativeObject)candidates).NativeHandle;

      IntPtr hResult = _shimmy.PlateCandidateTracker_processFrameCandidates(_hTracker, frameId, timestampInSec, hCandidates);
      // If the engine has no pending error this returns null instead of a result.
      if (hResult == IntPtr.Zero)
      {
        _eng.throwIfError();
        return null;
      }

      return new PlateCandidateTrackerResultImpl(_eng, _shimmy, hResult);
    }

    public IPlateCandidateTrackerResult processFrameCandidates(List<Candidate> candidates, IVideoFrame frame)
    {
      if(candidates == null)
        throw new ArgumentNullException("candidates");
      if(frame == null)
        throw new ArgumentNullException("frame");
      
      if (!(candidates is INativeObject))
        throw new NotSupportedException("Cannot convert a generic List<Candidate> to a native candidates collection. Use candidates returned directly from the analyze methods.");

      IntPtr hCandidates = ((INativeObject)candidates).NativeHandle;

      VideoFrameImpl? frm = frame as VideoFrameImpl;
      if (frm == null)
#pragma warning disable S3928 // Parameter names used into ArgumentException constructors should match an existing one
				throw new ArgumentException("The provided frame must be obtained from an IVideoSource");
#pragma warning restore S3928 // Parameter names used into ArgumentException constructors should match an existing one

			IntPtr hResult = _shimmy.PlateCandidateTracker_processFrameCandidatesWithFrame(_hTracker, hCandidates, frm.innerHandle);
      if (hResult == IntPtr.Zero)
      {
        _eng.throwIfError();
        return null;
      }

      return new PlateCandidateTrackerResultImpl(_eng, _shimmy, hResult);
    }

    public IPlateCandidateTrackerResult processFrameCandidates(uint frameId, double timestampInSec, List<Candidate> candidates, FrameFormat format, IntPtr pImgData, uint widthStep, uint width, uint height)
    {
      if (candidates == null)
        throw new ArgumentNullException("candidates");
      // The buffer is read by the native call using widthStep, width and height; the caller keeps
      // ownership of the memory.
      if (pImgData == IntPtr.Zero)
        throw new ArgumentNullException("pImgData");


      if (!(candidates is INativeObject))
        throw new NotSupportedException("Cannot convert a generic List<Candidate> to a native candidates collection. Use candidates returned directly from the analyze methods.");

      IntPtr hCandidates = ((INativeObject)candidates).NativeHandle;

      IntPtr hResult = _shimmy.PlateCandidateTracker_processFrameCandidatesWithBuffer(_hTracker, frameId, timestampInSec, hCandidates, (detail.Shimmy.SIMPLELPR_FrameFormat)format, pImgData, widthStep, width, height);
      if (hResult == IntPtr.Zero)
      {
        _eng.throwIfError();
        return null;
      }

      return new PlateCandidateTrackerResultImpl(_eng, _shimmy, hResult);
    }

    /// <summary>
    /// Returns whatever tracks the tracker still holds, for use when a stream ends.
    /// </summary>
    public IPlateCandidateTrackerResult flush()
    {
      IntPtr hResult = _shimmy.PlateCandidateTracker_flush(_hTracker);
      if (hResult == IntPtr.Zero)
      {
        _eng.throwIfError();
        return null;
      }
      return new PlateCandidateTrackerResultImpl(_eng, _shimmy, hResult);
    }

    //-------------------------------------------------------------------------------
    // Constructors and destructors
    //-------------------------------------------------------------------------------
    #region // Constructors and destructors

    public PlateCandidateTrackerImpl(SimpleLPRImpl engine, detail.Shimmy shimmy, nint hTracker)
    {
      _eng = engine;
      _shimmy = shimmy;
      _hTracker = hTracker;
      _shimmy.onNewRef();
    }

    ~PlateCandidateTrackerImpl()
    {
      cleanup();
    }

    #endregion
  }
}
