using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.IO;

namespace SimpleLPR3
{
   /// <summary>
   /// A structure designed to describe an (unsigned) version number consisting of 4 fields, A, B, C, D.
   /// </summary>
   /// <remarks>
   /// If you think of the natural version A.B.C.D format as a single number composed of 4 unsigned bytes, the first byte (most significant byte) contains
   /// the A field, the second the B field, the third the C field and the fourth (least significant byte) the D field.
   /// </remarks>
   /// <example>
   /// Suppose you would like to compare the current version with version 3.1.12.18 and take different actions depending on what is
   /// more recent. The following logic achieves that:
   /// <code>
   /// <![CDATA[
   /// VersionNumber currVersion = myengine.versionNumber;
   /// if (currVersion.A == 3 && currVersion.B == 1 && currVersion.C == 12 && currVersion.D > 18 || currVersion.A == 3 && currVersion.B >= 2 || currVersion.A > 3)
   ///		...this version is more recent than 3.1.12.18...
   /// else
   ///		...this version is less recent than 3.1.12.18...
   /// ]]>
   /// </code>
   /// </example>
   [ComVisibleAttribute(false)]
   public struct VersionNumber
   {
      /// <summary>
      /// Most significant byte of the version.
      /// </summary>
      public int A;

      /// <summary>
      /// Second most significant byte of the version.
      /// </summary>
      public int B;

      /// <summary>
      /// Third most significant byte of the version.
      /// </summary>
      public int C;

      /// <summary>
      /// Fourth (least significant) byte of the version.
      /// </summary>
      public int D;
   }

   /// <summary>
   /// The main analysis engine interface.
   /// </summary>
   [ComVisibleAttribute(false)]
   public interface ISimpleLPR : IDisposable
   {
		/// <summary>
		/// Retrieves the number of supported (geo/country) workflows.
		/// </summary>
		uint numSupportedCountries { get; }

		/**
		 * Retrieves the ISO3 code corresponding to the (geo/country) workflow indexed by the given ID.
		 * @param id		the workflow ID; must lie between 0 and #numSupportedCountries - 1.
		 */
		string get_countryCode(uint id);
      
		/**
		 * Retrieves the weight assigned to the (geo/country) workflow indexed by the given ID.
		 * @param id		the workflow ID; must lie between 0 and #numSupportedCountries - 1.
		 */
		float get_countryWeight(uint id);

		/**
		 * Sets the weight to be assigned to the (geo/country) workflow indexed by the given ID.
		 * @param id		the workflow ID; must lie between 0 and #numSupportedCountries - 1.
		 * @param val		the new weight that's to be assigned to this workflow.
		 * @see #realizeCountryWeights()
		 */
		void set_countryWeight(uint id, float val);
      
		/**
		 * Retrieves the weight assigned to the (geo/country) workflow corresponding to the given ISO3 code (i.e. "USA").
		 * @param id		the ISO3 code of a (geo/country) workflow whose weight we would like to retrieve.
		 */
		float get_countryWeight(string id);

		/**
		 * Sets the weight to be assigned to the (geo/country) workflow corresponding to the given ISO3 code.
		 * @param id		the ISO3 code (i.e. "USA") of a workflow whose weight we would like to set.
		 * @param val		the new weight that's to be assigned to this workflow.
		 * @see #realizeCountryWeights()
		 */
		void set_countryWeight(string id, float val);
      
		/** Realizes changes wrought by invocations of set_countryWeight(uint,float) or set_countryWeight(string,float). */
		void realizeCountryWeights();

      /**
       * Opens a video source for reading.
       *
       * @param uri				URI of the video source to open.
       * @param format				the desired format of the returned frames.
       * @param maxWidthCap		lets one specify the maximum width of the frames.
       * @param maxHeightCap		lets one specify the maximum height of the frames.
       * @return A video source object that implements the IVideoSource interface.
       */
      IVideoSource openVideoSource(string uri, FrameFormat format, int maxWidthCap, int maxHeightCap);

		/**
		 * Creates an analyzer object.
		 */
      IProcessor createProcessor();

		/**
		 * Creates a pool of analyzers.
		 * @param numProcessors		number of parallel processors.
		 */
      IProcessorPool createProcessorPool(uint numProcessors = 0);
      
      /** Creates a plate candidate tracker configured by the given parameters.
      *
      * @return an IPlateCandidateTracker instance
      */
      IPlateCandidateTracker createPlateCandidateTracker(PlateCandidateTrackerSetupParms parms);

		/** Sets the product key from the path of the product key file. */
		void set_productKey(string productKeyPath);
      
		/** Sets the product key from its contents. */
		void set_productKey(byte[] productKey);
      
		/** Retrieves the version number of the underlying SimpleLPR engine. */
		VersionNumber versionNumber { get; }
   }

	/**
	 * @brief A license plate candidate found in an image.
	 */
	[ComVisibleAttribute(false)]
	public struct Candidate
	{
		/// <summary>
		/// Whether the plate shows dark characters on a light background.
		/// </summary>
		public bool brightBackground;
		/**
		 * @brief Area of the LP in the frame.
		 */
		public Rectangle bbox;
		/**
		 * @brief The confidence score of LP region detection.
		 */
		public float plateDetectionConfidence;
		/**
		 * @brief The vertices of the LP region.
		 */
		public Point[] plateRegionVertices;
		/**
		 * @brief The plate read hypotheses for this candidate.
		 */
		public List<CountryMatch> matches;
	}

   /**
    * @brief A single plate read hypothesis as part of a Candidate instance.
    */
   [ComVisibleAttribute(false)]
	public struct CountryMatch
	{
		/**
		 * @brief The text making up this plate.
		 */
		public string text;
		/**
		 * @brief the country assigned to this plate.
		 */
		public string country;
		/// <summary>
		/// The ISO code alongside the country name in the field above.
		/// </summary>
		public string countryISO;
		/// <summary>
		/// Confidence of this read hypothesis as a whole.
		/// </summary>
		public float confidence;
		/**
		 * @brief Area of the LP in the frame.
		 */
		public Rectangle bbox;
		/// <summary>
		/// One entry per character read, in plate order.
		/// </summary>
		public List<Element> elements;
	}

	/**
	 * @brief One element of a CountryMatch.
	 */
	[ComVisibleAttribute(false)]
	public struct Element
	{
		/// <summary>
		/// The character recognized for this element.
		/// </summary>
		public char glyph;
		/// <summary>
		/// Confidence of this single character.
		/// </summary>
		public float confidence;
		/**
		 * @brief Area of the element in the frame.
		 */
		public Rectangle bbox;
	}

	/**
	 * @brief Parameter set to configure the underlying engine.
	 */
   [ComVisibleAttribute(false)]
	public struct EngineSetupParms
	{
      /** The device Id of the cuda device the SDK should be using. */
      public int cudaDeviceId;

		/** Whether GPU acceleration should be used for image processing. */
		public bool enableImageProcessingWithGPU;

		/** Whether GPU acceleration should be used for image classification and OCR. */
		public bool enableClassificationWithGPU;

      /** Specifies maximum number of image processing operations which are allowed to be concurrently scheduled. */
      public int maxConcurrentImageProcessingOps;
	}

	/**
	 * @brief Holds the interface to the plate candidate analysis and tracking engine
	 */
	[ComVisibleAttribute(false)]
	public interface IPlateCandidateTracker : IDisposable
	{
      /// <summary>
      /// The frameId type is uint, matching the frame IDs reported by ITrackedPlateCandidate.
      /// </summary>
      IPlateCandidateTrackerResult processFrameCandidates(uint frameId, double timestampInSec, List<Candidate> candidates);
      /// <summary>
      /// This overload takes the frame ID, timestamp and pixels from the IVideoFrame.
      /// </summary>
      IPlateCandidateTrackerResult processFrameCandidates(List<Candidate> candidates, IVideoFrame frame);
      /// <summary>
      /// frameId and timestampInSec play the same role as in the first overload, while format and
      /// the buffer layout describe the raw pixels that go with these candidates.
      /// </summary>
      IPlateCandidateTrackerResult processFrameCandidates(uint frameId, double timestampInSec, List<Candidate> candidates, FrameFormat format, IntPtr pImgData, /* in octets */ uint widthStep, uint width, uint height);
      /// <summary>
      /// flush takes no frame and returns the same result type as the per-frame calls.
      /// </summary>
      IPlateCandidateTrackerResult flush();
	}

   /// <summary>
   /// Results own disposable tracks, so both the result and each track need disposing.
   /// </summary>
   [ComVisibleAttribute(false)]
   public interface IPlateCandidateTrackerResult : IDisposable
   {
      /// <summary>
      /// Tracks that first appeared with the frame just processed.
      /// </summary>
      IReadOnlyList<ITrackedPlateCandidate> NewTracks { get; }
      /// <summary>
      /// Tracks that ended with the call that returned this result.
      /// </summary>
      IReadOnlyList<ITrackedPlateCandidate> ClosedTracks { get; }
   }

   /**
    * @brief Analyzes images for license plates.
    */
   [ComVisibleAttribute(false)]
   public interface IProcessor : IDisposable
   {
      /// <summary>
      /// This mirrors the country-weight API on ISimpleLPR, scoped to this processor.
      /// </summary>
      uint numSupportedCountries { get; }
      string get_countryCode(uint id);

      float get_countryWeight(uint id);
			
      /// <summary>
      /// Weight changes need realizeCountryWeights before they apply, as on ISimpleLPR.
      /// </summary>
      void set_countryWeight(uint id, float val);

		float get_countryWeight(string id);

      void set_countryWeight(string id, float val);

		void realizeCountryWeights();

		/** Value of this processor's contrast sensitivity factor. */
      float contrastSensitivityFactor { get; set; }

		/** Determines whether this processor is plate region detection-enabled. */
      bool plateRegionDetectionEnabled { get; set; }

		/** Determines whether this processor crops to the plate region. */
      bool cropToPlateRegionEnabled { get; set; }

      /// <summary>
      /// Unlike the tracker overload, this call takes no FrameFormat argument.
      /// </summary>
      List<Candidate> analyze(IntPtr pImgData, uint widthStep, uint width, uint height);
      /// <summary>
      /// Three weights, one per channel of a three-channel buffer.
      /// </summary>
      List<Candidate> analyze_C3(IntPtr pImgData, uint widthStep, uint width, uint height, float fWeight0, float fWeight1, float fWeight2);
      List<Candidate> analyze_C4(IntPtr pImgData, uint widthStep, uint width, uint height, float fWeight0, float fWeight1, float fWeight2);

      /// <summary>
      /// These overloads take encoded image data rather than raw pixels.
      /// </summary>
      List<Candidate> analyze(byte[] imgData);
      List<Candidate> analyze(Stream imgStream);
      List<Candidate> analyze(string imgPath);
      List<Candidate> analyze(IVideoFrame frame);
      /// <summary>
      /// roi limits the analysis to part of the frame.
      /// </summary>
      List<Candidate> analyze(IVideoFrame frame, Rectangle roi);
   }

   /**
    * @brief Holds a pool of analyzers for multi-threaded analysis of images.
    * <p>
    * Requests are launched into streams and their results are fetched via pollNextResult.
    */
   [ComVisibleAttribute(false)]
   public interface IProcessorPool : IDisposable
   {
      /// <summary>
      /// This mirrors the country-weight API on ISimpleLPR, scoped to this pool.
      /// </summary>
      uint numSupportedCountries { get; }
      string get_countryCode(uint id);
      float get_countryWeight(uint id);
      void  set_countryWeight(uint id, float val);

      float get_countryWeight(string id);
      void  set_countryWeight(string id, float val);

      void realizeCountryWeights();

		/**
		 * @brief Value of this processor's contrast sensitivity factor.
		 */
      float contrastSensitivityFactor { get; set; }

		/** Determines whether this processor is plate region detection-enabled. */
      bool plateRegionDetectionEnabled { get; set; }

		/** Determines whether this processor crops to the plate region. */
      bool cropToPlateRegionEnabled { get; set; }

      /// <summary>
      /// Each launch returns a bool rather than a result; the candidates arrive later through
      /// pollNextResult under the same streamId and requestId.
      /// </summary>
      bool launchAnalyze(int streamId, uint requestId, double timestampInSec, int timeoutInMs, string imgPath);
      /// <summary>
      /// The IVideoFrame overloads take no timestamp argument, because the frame carries its own
      /// timestamp.
      /// </summary>
      bool launchAnalyze(int streamId, uint requestId, int timeoutInMs, IVideoFrame frame);
      bool launchAnalyze(int streamId, uint requestId, int timeoutInMs, IVideoFrame frame, Rectangle roi);

      bool launchAnalyze(int streamId, uint requestId, double timestampInSec, int timeoutInMs, byte[] imgData);
      bool launchAnalyze(int streamId, uint requestId, double timestampInSec, int timeoutInMs, Stream imgStream);
      /// <summary>
      /// widthStep is the byte distance between the starts of two rows. It can exceed width times
      /// bytes per pixel when rows are padded.
      /// </summary>
      bool launchAnalyze(int streamId, uint requestId, double timestampInSec, int timeoutInMs, IntPtr pImgData, /* in octets */ uint widthStep, uint width, uint height);
      /// <summary>
      /// Only three channel weights are taken here.
      /// </summary>
      bool launchAnalyze_C3(int streamId, uint requestId, double timestampInSec, int timeoutInMs, IntPtr pImgData, /* in octets */ uint widthStep, uint width, uint height, float fWeight0, float fWeight1, float fWeight2);
      /// <summary>
      /// Only three weights are taken here as well, although the name suggests four channels.
      /// </summary>
      bool launchAnalyze_C4(int streamId, uint requestId, double timestampInSec, int timeoutInMs, IntPtr pImgData, /* in octets */ uint widthStep, uint width, uint height, float fWeight0, float fWeight1, float fWeight2);

      /** Polls a result from the given stream.
       * @param streamId    The stream ID from which to read the next result; IProcessorPoolConstants.STREAM_ID_ANY retrieves a result from any stream.
       * @param timeoutInMs Time to wait for a result; IProcessorPoolConstants.TIMEOUT_INFINITE waits indefinitely.
       */
      IProcessorPoolResult pollNextResult(int streamId, int timeoutInMs);
      /// <summary>
      /// The count is per stream, so a caller draining one stream must pass that stream's ID.
      /// </summary>
      uint get_ongoingRequestCount(int streamId);
   }

   [ComVisibleAttribute(false)]
	public static class IProcessorPoolConstants
	{
		/// <summary>
		/// TIMEOUT_INFINITE and STREAM_ID_ANY share the value -1 but belong to different
		/// parameters, so code must use the name that matches the parameter.
		/// </summary>
		public const int TIMEOUT_INFINITE = -1;
		/// <summary>
		/// A timeout of zero asks for a result without waiting at all.
		/// </summary>
		public const int TIMEOUT_IMMEDIATE = 0;
		public const int STREAM_ID_ANY = -1;
	}

   /**
    * @brief Holds the result of a processing operation submitted to a processor pool.
    */
   [ComVisibleAttribute(false)]
   public interface IProcessorPoolResult : IDisposable
   {
      /// <summary>
      /// streamId and requestId echo the launch values, which lets the caller pair results with
      /// requests when polling with STREAM_ID_ANY.
      /// </summary>
      int streamId { get; }
      uint requestId { get; }
      double timestamp { get; }
      /// <summary>
      /// A failed request still produces a result; the failure is reported here, and the candidates
      /// should not be relied on then.
      /// </summary>
      Exception errorInfo { get; }
      List<Candidate> candidates { get; }
   }

	/// <summary>
	/// Internal link from a wrapper to its native counterpart; it is not part of the public
	/// surface.
	/// </summary>
	internal interface INativeObject
   {
		IntPtr NativeHandle { get; }
	}

   [ComVisibleAttribute(false)]
	public enum FrameFormat
	{
		/// <summary>
		/// The values are fixed explicitly, so renumbering would change the meaning of integers
		/// already stored or passed.
		/// </summary>
		FRAME_FORMAT_GRAY8 = 0,
		FRAME_FORMAT_BGR24 = 1,
	}

   [ComVisibleAttribute(false)]
	public enum VideoSourceState
	{
		/// <summary>
		/// A source starts in INIT and moves to OPEN; EOF and the two error states tell end of
		/// input apart from failures.
		/// </summary>
		VIDEO_SOURCE_STATE_INIT = 0,
		VIDEO_SOURCE_STATE_OPEN = 1,
		VIDEO_SOURCE_STATE_EOF = 2,
		VIDEO_SOURCE_STATE_IO_ERROR = 3,
		VIDEO_SOURCE_STATE_ERROR = 4,
	}

   [ComVisibleAttribute(false)]
	public interface IVideoFrame : IDisposable
	{
		/// <summary>
		/// The frame's position in its video source.
		/// </summary>
		uint sequenceNumber { get; }
		double timestamp { get; }
		FrameFormat format { get; }
		uint width { get; }
      uint height { get; }
		/// <summary>
		/// Row stride in bytes, which may exceed width times pixel size.
		/// </summary>
		uint widthStep { get; }
		/// <summary>
		/// Points at pixel data owned by the frame; it should not be used after the frame is
		/// disposed.
		/// </summary>
		IntPtr data { get; }

		/**
		 * @brief Saves this frame as JPEG image file.
		 * @param imgPath		The destination image path
		 * @param quality		The image quality.
		 */
		void saveAsJPEG(string imgPath, int quality);
	}

	/// <summary>
	/// Track data shared by the NewTracks and ClosedTracks results.
	/// </summary>
	[ComVisibleAttribute(false)]
	public interface ITrackedPlateCandidate : IDisposable
	{
		/// <summary>
		/// Frame ID and timestamp of the first frame where this plate was seen.
		/// </summary>
		uint firstDetectionFrameId { get; }
		double firstDetectionTimestamp { get; }

		/// <summary>
		/// Frame ID and timestamp of the most recent sighting.
		/// </summary>
		uint newestDetectionFrameId { get; }
		double newestDetectionTimestamp { get; }

		/// <summary>
		/// The frame chosen to represent the track; its candidate and thumbnail come from that
		/// frame.
		/// </summary>
		uint representativeFrameId { get; }
		double representativeTimestamp { get; }
		Candidate representativeCandidate { get; }
		/// <summary>
		/// A disposable frame that the caller must dispose.
		/// </summary>
		IVideoFrame representativeThumbnail { get; }
	}

	/// <summary>
	/// Frames come from openVideoSource in the requested format and size caps.
	/// </summary>
	[ComVisibleAttribute(false)]
	public interface IVideoSource : IDisposable
	{
		/// <summary>
		/// Live sources can drop, so reconnect applies mainly to them.
		/// </summary>
		bool isLiveSource { get; }
		/// <summary>
		/// Check the state after nextFrame to tell the end of input from an error.
		/// </summary>
		VideoSourceState state { get; }
		IVideoFrame nextFrame();
		/// <summary>
		/// Tries to reopen the source after an IO error.
		/// </summary>
		void reconnect();
	}
}
