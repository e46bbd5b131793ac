/*
 * Loads the native plate-recognition library at run time and exposes its exported C functions to
 * managed code through one object. A constructor finds the library file by probing a small tree of
 * folders, then try_load_native maps every export to a private delegate field through pin. Each
 * public wrapper forwards its arguments to one of those delegates. On Linux, strings are
 * re-encoded so that 4-byte wide characters cross the boundary, while on Windows 2-byte units are
 * passed as they are. The object's reference counter, its Dispose method and its finalizer decide
 * when the library handle is released, and after that release only the addRef and release wrappers
 * stop calling into it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace SimpleLPR3.detail
{
	/// <summary>
	/// Owns one loaded copy of the native library. The constructor must succeed before any wrapper
	/// is used, because the delegate fields stay null until try_load_native fills them. Cleanup
	/// unloads the module and zeroes the handle, and the finalizer postpones that while onNewRef
	/// calls outnumber onReleaseRef calls.
	/// </summary>
	internal class Shimmy : IDisposable
	{

		#region Native Calls
		/// <summary>
		/// The kernel32 imports are only reached through load_library, free_library and
		/// get_proc_address when osPlatform_ is Windows. On Linux the same three helpers use
		/// LinuxLoader instead, so these declarations are never bound there.
		/// </summary>
		[DllImport("kernel32.dll")]
		private static extern IntPtr LoadLibrary(
			string lpFileName);

		[DllImport("kernel32.dll")]
		private static extern IntPtr LoadLibraryEx(
			string lpFileName, 
			IntPtr hFile, uint dwFlags);

		[DllImport("kernel32.dll")]
		private static extern void SetDllDirectory(
			string lpFileName);

		/// <summary>
		/// The flag passed to LoadLibraryEx so that, for an absolute path, the dependent DLLs of
		/// the module are searched for starting from the module's own folder instead of the
		/// application folder.
		/// </summary>
		const uint LOAD_WITH_ALTERED_SEARCH_PATH = 0x00000008;

		[DllImport("kernel32.dll")]
		private static extern IntPtr FreeLibrary(IntPtr library);

		/// <summary>
		/// Export names are plain byte strings, so the symbol name is marshalled as ANSI. Delegate
		/// type names used by pin are plain ASCII identifiers, so the conversion leaves them
		/// unchanged.
		/// </summary>
		[DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
		private static extern IntPtr GetProcAddress(IntPtr hModule, String procedureName);
		#endregion Native Calls

		/// <summary>
		/// Zero means no library is loaded. It becomes non-zero only after load_library succeeds in
		/// try_load_native, and cleanup sets it back to zero after freeing the module. The addRef
		/// and release wrappers test this field before calling into native code.
		/// </summary>
		private IntPtr _hSimpleLPRNative = IntPtr.Zero;

		/// <summary>
		/// Probes the folders in gcLookupNativePaths relative to this assembly's folder and loads
		/// the first library file found. It throws if no file is found or if the load fails, so a
		/// constructed instance always has all required delegates bound.
		/// </summary>
		public Shimmy()
		{
			_hSimpleLPRNative = IntPtr.Zero;
			_cRefs = 0;
			setup();
		}

		/// <summary>
		/// Same as the default constructor, but probes only below the given folder, using the three
		/// layouts in gcBaseLookupNativePaths. An empty or wrong folder ends in the not-found
		/// exception.
		/// </summary>
		public Shimmy(string sNativeFolderPath)
		{
			_hSimpleLPRNative = IntPtr.Zero;
			_cRefs = 0;
			setup(sNativeFolderPath);
		}

		#region Runtime DLLImport

		/// <summary>
		/// Returns the platform module handle for libPath, or zero when loading fails. The
		/// Unsupported platform value falls through both cases and also yields zero, although the
		/// static constructor already throws for that platform.
		/// </summary>
		static IntPtr load_library(string libPath)
		{
			IntPtr hLib = IntPtr.Zero;

			switch (osPlatform_)
			{
				case WorkingOSPlatform.Windows:

					// Points the process-wide DLL search directory at the library's own folder
					// before loading. Side-by-side dependencies in that folder then resolve, and
					// the setting stays in effect for later loads in the process.
					SetDllDirectory(Path.GetDirectoryName(libPath));
					hLib = LoadLibraryEx(libPath, IntPtr.Zero, LOAD_WITH_ALTERED_SEARCH_PATH);
					break;

				case WorkingOSPlatform.Linux:

					// RTLD_NOW resolves all symbols at load time, so a missing dependency fails
					// here rather than at the first call.
					hLib = LinuxLoader.dlopen(libPath, LinuxLoader.RTLD_NOW);
					break;
			}

			return hLib;
		}

		/// <summary>
		/// The status returned by FreeLibrary or dlclose is discarded, so a failed unload is
		/// silent. The callers zero the handle afterwards in either case.
		/// </summary>
		static void free_library(IntPtr hModule)
		{
			switch (osPlatform_)
			{
				case WorkingOSPlatform.Windows:

					FreeLibrary(hModule);
					break;

				case WorkingOSPlatform.Linux:

					LinuxLoader.dlclose(hModule);
					break;
			}
		}

		/// <summary>
		/// Resolves one exported symbol by name. A missing export comes back as IntPtr.Zero from
		/// both GetProcAddress and dlsym, and try_pin relies on that zero to detect it.
		/// </summary>
		static IntPtr get_proc_address(IntPtr hModule, string symName)
		{
			IntPtr pSymbol = IntPtr.Zero;

			switch (osPlatform_)
			{
				case WorkingOSPlatform.Windows:

					pSymbol = GetProcAddress(hModule, symName);
					break;

				case WorkingOSPlatform.Linux:

					pSymbol = LinuxLoader.dlsym(hModule, symName);
					break;
			}

			return pSymbol;
		}

		/// <summary>
		/// Prepares a managed string for a parameter marshalled as LPWStr, which writes 2-byte
		/// units. On Windows the string passes through unchanged. On Linux the native side reads
		/// 4-byte characters, so each code point is encoded as little-endian UTF-32 and those bytes
		/// are reread as UTF-16. Every code point therefore becomes two managed chars whose bytes,
		/// laid end to end, form one 4-byte unit.
		/// </summary>
		private static string adapt_string(string u16Input)
		{
			// if running on linux, convert string to UTF-32 / little endian
			string sWorkingInput = u16Input;

			if (osPlatform_ == WorkingOSPlatform.Linux)
			{
				// Example: "AB" gives the bytes 41 00 00 00 42 00 00 00. Read as UTF-16, these
				// become the four chars 'A', '\0', 'B', '\0', which the marshaller copies byte for
				// byte into the 4-byte layout the native side expects.
				byte[] utf32input = Encoding.UTF32.GetBytes(u16Input);
				sWorkingInput = Encoding.Unicode.GetString(utf32input);
			}

			return sWorkingInput;
		}

		/// <summary>
		/// Converts a native, zero-terminated wide string into a managed string. On Windows it
		/// reads 2-byte units. On Linux it reads 4-byte units and decodes them as UTF-32. Every
		/// string-returning wrapper uses this helper, so a change here affects error descriptions,
		/// plate text and country codes alike.
		/// </summary>
		private static string ptr_to_string(IntPtr ptr)
		{
			string sRet = string.Empty;

			switch (osPlatform_)
			{
				case WorkingOSPlatform.Windows:

					sRet = Marshal.PtrToStringUni(ptr);
					break;

				case WorkingOSPlatform.Linux:

					// ctr counts bytes and advances by 4 until it reaches a 4-byte zero unit.
					// Example: "AB" is 41 00 00 00 42 00 00 00 00 00 00 00, the loop stops with
					// ctr = 8, and the terminator is not included.
					uint ctr = 0;
					while (Marshal.ReadInt32(ptr, (int)ctr) != 0) ctr += 4;

					// Copies exactly ctr bytes, always a multiple of 4, so the UTF-32 decoder
					// never sees a partial character. An empty native string gives ctr = 0 and an
					// empty result.
					byte[] strData = new byte[ctr];
					Marshal.Copy(ptr, strData, 0, (int)ctr);

					sRet = Encoding.UTF32.GetString(strData);
					break;
			}

			return sRet;
		}

		/// <summary>
		/// Binds a delegate field by looking up an export whose name equals the delegate type's
		/// simple name. Each delegate type below must therefore be spelled exactly like its native
		/// export. Unlike try_pin, the address is not checked, so a missing export is never turned
		/// into a null field here.
		/// </summary>
		private void pin<del>(ref del pinnedDelegate) where del : class
		{
			Type delType = typeof(del);
			pinnedDelegate = Marshal.GetDelegateForFunctionPointer(
				get_proc_address(_hSimpleLPRNative, delType.Name),
				delType) as del;
		}

		/// <summary>
		/// Optional variant of pin: a missing export leaves the field null and returns false,
		/// instead of passing a zero address to the marshaller. Callers check the field afterwards,
		/// as hasLastGlobalError does.
		/// </summary>
		private bool try_pin<del>(ref del pinnedDelegate) where del : class
		{
			Type delType = typeof(del);
			IntPtr pSymbol = get_proc_address(_hSimpleLPRNative, delType.Name);

			if (pSymbol == IntPtr.Zero)
			{
				// Clears the field explicitly, so a stale delegate from an earlier load cannot
				// remain bound to an absent export.
				pinnedDelegate = default(del);
				return false;
			}

			pinnedDelegate = Marshal.GetDelegateForFunctionPointer(
				pSymbol,
				delType) as del;
			// The result is true only when the symbol exists and the marshaller produced a
			// delegate of the requested type.
			return pinnedDelegate != null;
		}

		/// <summary>
		/// Loads the module and binds every delegate field in one pass. The return value only
		/// reports whether the module loaded. Binding problems from pin surface as exceptions,
		/// which propagate out of the constructor through setup.
		/// </summary>
		private bool try_load_native(string dllPath)
		{
			// Overwrites the handle unconditionally. If the load fails it becomes zero, which
			// keeps cleanup and the addRef and release guards consistent with the failed load.
			_hSimpleLPRNative = load_library(dllPath);

			bool bGoodLoad = _hSimpleLPRNative != IntPtr.Zero;
			if (bGoodLoad)
			{
				// pin all delegates
				pin(ref _SIMPLELPR_ReferenceCounted_addRef);
				pin(ref _SIMPLELPR_ReferenceCounted_release);
				pin(ref _SIMPLELPR_ErrorInfo_errorCode_get);
				pin(ref _SIMPLELPR_ErrorInfo_description_get);
				pin(ref _SIMPLELPR_VideoFrame_sequenceNumber_get);
				pin(ref _SIMPLELPR_VideoFrame_timestamp_get);
				pin(ref _SIMPLELPR_VideoFrame_format_get);
				pin(ref _SIMPLELPR_VideoFrame_width_get);
				pin(ref _SIMPLELPR_VideoFrame_height_get);
				pin(ref _SIMPLELPR_VideoFrame_widthStep_get);
				pin(ref _SIMPLELPR_VideoFrame_data_get);
				pin(ref _SIMPLELPR_VideoFrame_saveAsJPEG);
				pin(ref _SIMPLELPR_VideoSource_isLiveSource_get);
				pin(ref _SIMPLELPR_VideoSource_state_get);
				pin(ref _SIMPLELPR_VideoSource_nextFrame_get);
				pin(ref _SIMPLELPR_VideoSource_reconnect);
				pin(ref _SIMPLELPR_CountryMatch_text_get);
				pin(ref _SIMPLELPR_CountryMatch_country_get);
				pin(ref _SIMPLELPR_CountryMatch_countryISO_get);
				pin(ref _SIMPLELPR_CountryMatch_confidence_get);
				pin(ref _SIMPLELPR_CountryMatch_boundingBox_get);
				pin(ref _SIMPLELPR_CountryMatch_numElements_get);
				pin(ref _SIMPLELPR_CountryMatch_element_get);
				pin(ref _SIMPLELPR_Candidate_brightBackground_get);
				pin(ref _SIMPLELPR_Candidate_boundingBox_get);
				pin(ref _SIMPLELPR_Candidate_plateRegionDetectionConfidence_get);
				pin(ref _SIMPLELPR_Candidate_plateRegionVertices_get);
				pin(ref _SIMPLELPR_Candidate_numCountryMatches_get);
				pin(ref _SIMPLELPR_Candidate_countryMatch_get);
				pin(ref _SIMPLELPR_Candidates_numCandidates_get);
				pin(ref _SIMPLELPR_Candidates_candidate_get);
				pin(ref _SIMPLELPR_Processor_numSupportedCountries_get);
				pin(ref _SIMPLELPR_Processor_countryCode_get);
				pin(ref _SIMPLELPR_Processor_countryFromIdWeight_get);
				pin(ref _SIMPLELPR_Processor_countryFromStringWeight_get);
				pin(ref _SIMPLELPR_Processor_countryFromIdWeight_set);
				pin(ref _SIMPLELPR_Processor_countryFromStringWeight_set);
				pin(ref _SIMPLELPR_Processor_realizeCountryWeights);
				pin(ref _SIMPLELPR_Processor_contrastSensitivityFactor_get);
				pin(ref _SIMPLELPR_Processor_contrastSensitivityFactor_set);
				pin(ref _SIMPLELPR_Processor_plateRegionDetectionEnabled_get);
				pin(ref _SIMPLELPR_Processor_plateRegionDetectionEnabled_set);
				pin(ref _SIMPLELPR_Processor_cropToPlateRegionEnabled_get);
				pin(ref _SIMPLELPR_Processor_cropToPlateRegionEnabled_set);
				pin(ref _SIMPLELPR_Processor_analyzeBuffer);
				pin(ref _SIMPLELPR_Processor_analyzeBuffer_C3);
				pin(ref _SIMPLELPR_Processor_analyzeBuffer_C4);
				pin(ref _SIMPLELPR_Processor_analyzeEncImage);
				pin(ref _SIMPLELPR_Processor_analyzeFile);
				pin(ref _SIMPLELPR_Processor_analyzeVideoFrame);
				pin(ref _SIMPLELPR_ProcessorPoolResult_streamId_get);
				pin(ref _SIMPLELPR_ProcessorPoolResult_requestId_get);
				pin(ref _SIMPLELPR_ProcessorPoolResult_timestamp_get);
				pin(ref _SIMPLELPR_ProcessorPoolResult_errorInfo_get);
				pin(ref _SIMPLELPR_ProcessorPoolResult_candidates_get);
				pin(ref _SIMPLELPR_ProcessorPool_numSupportedCountries_get);
				pin(ref _SIMPLELPR_ProcessorPool_countryCode_get);
				pin(ref _SIMPLELPR_ProcessorPool_countryFromIdWeight_get);
				pin(ref _SIMPLELPR_ProcessorPool_countryFromStringWeight_get);
				pin(ref _SIMPLELPR_ProcessorPool_countryFromIdWeight_set);
				pin(ref _SIMPLELPR_ProcessorPool_countryFromStringWeight_set);
				pin(ref _SIMPLELPR_ProcessorPool_realizeCountryWeights);
				pin(ref _SIMPLELPR_ProcessorPool_contrastSensitivityFactor_get);
				pin(ref _SIMPLELPR_ProcessorPool_contrastSensitivityFactor_set);
				pin(ref _SIMPLELPR_ProcessorPool_plateRegionDetectionEnabled_get);
				pin(ref _SIMPLELPR_ProcessorPool_plateRegionDetectionEnabled_set);
				pin(ref _SIMPLELPR_ProcessorPool_cropToPlateRegionEnabled_get);
				pin(ref _SIMPLELPR_ProcessorPool_cropToPlateRegionEnabled_set);
				pin(ref _SIMPLELPR_ProcessorPool_launchAnalyzeFile);
				pin(ref _SIMPLELPR_ProcessorPool_launchAnalyzeVideoFrame);
				pin(ref _SIMPLELPR_ProcessorPool_launchAnalyzeEncImage);
				pin(ref _SIMPLELPR_ProcessorPool_launchAnalyzeBuffer);
				pin(ref _SIMPLELPR_ProcessorPool_launchAnalyzeBuffer_C3);
				pin(ref _SIMPLELPR_ProcessorPool_launchAnalyzeBuffer_C4);
				pin(ref _SIMPLELPR_ProcessorPool_pollNextResult);
				pin(ref _SIMPLELPR_ProcessorPool_ongoingRequestCount_get);
				pin(ref _SIMPLELPR_TrackedPlateCandidate_firstDetectionFrameId_get);
				pin(ref _SIMPLELPR_TrackedPlateCandidate_firstDetectionTimestamp_get);
				pin(ref _SIMPLELPR_TrackedPlateCandidate_newestDetectionFrameId_get);
				pin(ref _SIMPLELPR_TrackedPlateCandidate_newestDetectionTimestamp_get);
				pin(ref _SIMPLELPR_TrackedPlateCandidate_representativeFrameId_get);
				pin(ref _SIMPLELPR_TrackedPlateCandidate_representativeTimestamp_get);
				pin(ref _SIMPLELPR_TrackedPlateCandidate_representativeCandidate_get);
				pin(ref _SIMPLELPR_TrackedPlateCandidate_representativeThumbnail_get);
				pin(ref _SIMPLELPR_PlateCandidateTrackerResult_numNewTracks_get);
				pin(ref _SIMPLELPR_PlateCandidateTrackerResult_newTrack_get);
				pin(ref _SIMPLELPR_PlateCandidateTrackerResult_numClosedTracks_get);
				pin(ref _SIMPLELPR_PlateCandidateTrackerResult_closedTrack_get);
				pin(ref _SIMPLELPR_PlateCandidateTracker_processFrameCandidates);
				pin(ref _SIMPLELPR_PlateCandidateTracker_processFrameCandidatesWithFrame);
				pin(ref _SIMPLELPR_PlateCandidateTracker_processFrameCandidatesWithBuffer);
				pin(ref _SIMPLELPR_PlateCandidateTracker_flush);
				pin(ref _SIMPLELPR_numSupportedCountries_get);
				pin(ref _SIMPLELPR_countryCode_get);
				pin(ref _SIMPLELPR_countryFromIdWeight_get);
				pin(ref _SIMPLELPR_countryFromStringWeight_get);
				pin(ref _SIMPLELPR_countryFromIdWeight_set);
				pin(ref _SIMPLELPR_countryFromStringWeight_set);
				pin(ref _SIMPLELPR_realizeCountryWeights);
				pin(ref _SIMPLELPR_lastError_get);
				// This is the only binding allowed to fail. The field stays null if the export is
				// absent, and callers must test hasLastGlobalError before calling
				// lastGlobalError_get.
				try_pin(ref _SIMPLELPR_lastGlobalError_get); // this one was introduced in sdk 3.5.5, whereas the others were 1.0
				pin(ref _SIMPLELPR_openVideoSource);
				pin(ref _SIMPLELPR_createProcessor);
				pin(ref _SIMPLELPR_createProcessorPool);
				pin(ref _SIMPLELPR_createPlateCandidateTracker);
				pin(ref _SIMPLELPR_productKeyFromFile_set);
				pin(ref _SIMPLELPR_productKeyFromBuffer_set);
				pin(ref _SIMPLELPR_versionNumber_get);
				pin(ref _SIMPLELPR_Setup);
			}

			// False here means that load_library returned zero. setup turns that into the
			// architecture-specific "could not load" message rather than the not-found message.
			return bGoodLoad;
		}
		#endregion
		#region Pinvoke delegates

		/// <summary>
		/// Engine-wide configuration passed by reference to the native Setup export. The field
		/// order, the 32-bit widths and Pack=8 have to match the native declaration exactly,
		/// because the struct is copied field by field with no name checking. Reordering the fields
		/// would silently feed wrong values to the engine.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack=8)]
		public struct SIMPLELPR_Engine_Setup_Parms
		{
			public Int32 cudaDeviceId;
			public UInt32 enableImageProcessingWithGPU;
			public UInt32 enableClassificationWithGPU;
			public UInt32 maxConcurrentImageProcessingOps;

			public UInt32 guard;
		}

		/// <summary>
		/// Integer pixel coordinates, used as the element type of SIMPLELPR_Quad.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack=8)]
		public struct SIMPLELPR_Point
		{
			public int x;
			public int y;
		}

		/// <summary>
		/// Exactly four corner points. SizeConst = 4 makes the marshaller copy four inline
		/// SIMPLELPR_Point values, so the managed array always has length 4 after a successful
		/// call.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack=8)]
		public struct SIMPLELPR_Quad
		{
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4, ArraySubType = UnmanagedType.Struct)]
			public SIMPLELPR_Point[] vertices;
		}

		/// <summary>
		/// One recognised character of a country match: a confidence value, the character's
		/// rectangle and the character itself. It is filled through the out parameter of
		/// CountryMatch_element_get.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack=8)]
		public struct SIMPLELPR_Element
		{
			[MarshalAs(UnmanagedType.R4)]
			public float fConfidence;
			public SIMPLELPR_Rect boundingBox;
			public char glyph;
		}

		/// <summary>
		/// The numeric values 0 and 1 cross the native boundary as plain integers, so they must
		/// stay in step with the native enumeration. They are used by openVideoSource, the frame
		/// format getter and the tracker's buffer overload.
		/// </summary>
		public enum SIMPLELPR_FrameFormat
		{
			SIMPLELPR_FRAME_FORMAT_GRAY8	= 0,
			SIMPLELPR_FRAME_FORMAT_BGR24	= 1
	    };

		/// <summary>
		/// Tracker configuration, passed by reference to createPlateCandidateTracker. The time
		/// fields are floats in seconds, and the layout rules are the same as for the engine setup
		/// struct.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack=8)]
		public struct SIMPLELPR_PlateCandidateTracker_Setup_Parms
		{
			public float             fTriggerWindowInSec; 
			public float             fMaxIdleTimeInSec;  
			public uint            cMinTriggerFrameCount;
			public int            thumbnailWidth;
			public int            thumbnailHeight;
		};

		/// <summary>
		/// A rectangle given as its top-left corner plus its size, as four Int32 fields, which
		/// makes 16 bytes. It serves as both an out value from the bounding-box getters and the
		/// region of interest that the analyzeVideoFrame overloads copy into unmanaged memory.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack=8)]
		public struct SIMPLELPR_Rect
		{
			public Int32 left;
			public Int32 top;
			public Int32 width;
			public Int32 height;
		}

		/// <summary>
		/// Every delegate type below is named exactly after a native export, because pin resolves
		/// symbols by delegate type name. Renaming a type breaks its binding. Winapi selects the
		/// platform's default calling convention, stdcall on 32-bit Windows and the C convention
		/// elsewhere.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate void SIMPLELPR_Candidate_boundingBox_get(IntPtr hCandidate, [MarshalAs(UnmanagedType.Struct)] out SIMPLELPR_Rect pBB);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate Int32 SIMPLELPR_Candidate_brightBackground_get(IntPtr hCandidate);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate IntPtr SIMPLELPR_Candidate_countryMatch_get(IntPtr hCandidate, UInt32 id);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate UInt32 SIMPLELPR_Candidate_numCountryMatches_get(IntPtr hCandidate);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate float SIMPLELPR_Candidate_plateRegionDetectionConfidence_get(IntPtr hCandidate);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate void SIMPLELPR_Candidate_plateRegionVertices_get(IntPtr hCandidate, [MarshalAs(UnmanagedType.Struct)] out SIMPLELPR_Quad pQuad);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate IntPtr SIMPLELPR_Candidates_candidate_get(IntPtr hCandidates, UInt32 id);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate UInt32 SIMPLELPR_Candidates_numCandidates_get(IntPtr hCandidates);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate void SIMPLELPR_CountryMatch_boundingBox_get(IntPtr hCountryMatch, [MarshalAs(UnmanagedType.Struct)] out SIMPLELPR_Rect pBB);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate float SIMPLELPR_CountryMatch_confidence_get(IntPtr hCountryMatch);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate IntPtr SIMPLELPR_CountryMatch_countryISO_get(IntPtr hCountryMatch);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate IntPtr SIMPLELPR_CountryMatch_country_get(IntPtr hCountryMatch);

		/// <summary>
		/// The element is returned through an out struct, while the Int32 return value is passed
		/// back unchanged by the CountryMatch_element_get wrapper for the caller to interpret.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate Int32 SIMPLELPR_CountryMatch_element_get(IntPtr hCountryMatch, uint id, [MarshalAs(UnmanagedType.Struct)] out SIMPLELPR_Element pElem);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate UInt32 SIMPLELPR_CountryMatch_numElements_get(IntPtr hCountryMatch);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate IntPtr SIMPLELPR_CountryMatch_text_get(IntPtr hCountryMatch);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate IntPtr SIMPLELPR_ErrorInfo_description_get(IntPtr hErrInfo);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate UInt32 SIMPLELPR_ErrorInfo_errorCode_get(IntPtr hErrInfo);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate IntPtr SIMPLELPR_PlateCandidateTrackerResult_closedTrack_get(IntPtr hTrackerResult, UInt32 id);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate IntPtr SIMPLELPR_PlateCandidateTrackerResult_newTrack_get(IntPtr hTrackerResult, UInt32 id);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate UInt32 SIMPLELPR_PlateCandidateTrackerResult_numClosedTracks_get(IntPtr hTrackerResult);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate UInt32 SIMPLELPR_PlateCandidateTrackerResult_numNewTracks_get(IntPtr hTrackerResult);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate IntPtr SIMPLELPR_PlateCandidateTracker_flush(IntPtr hTracker);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate IntPtr SIMPLELPR_PlateCandidateTracker_processFrameCandidates(IntPtr hTracker, UInt32 uFrameId, Double fTimestampInSec, IntPtr hCandidates);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate IntPtr SIMPLELPR_PlateCandidateTracker_processFrameCandidatesWithBuffer(IntPtr hTracker, UInt32 uFrameId, Double fTimestampInSec, IntPtr hCandidates, Shimmy.SIMPLELPR_FrameFormat format, IntPtr pcvImgData, UInt32 widthStep, UInt32 width, UInt32 height);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate IntPtr SIMPLELPR_PlateCandidateTracker_processFrameCandidatesWithFrame(IntPtr hTracker, IntPtr hCandidates, IntPtr hVideoFrame);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate IntPtr SIMPLELPR_ProcessorPoolResult_candidates_get(IntPtr hResult);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate IntPtr SIMPLELPR_ProcessorPoolResult_errorInfo_get(IntPtr hResult);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate UInt32 SIMPLELPR_ProcessorPoolResult_requestId_get(IntPtr hResult);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate Int32 SIMPLELPR_ProcessorPoolResult_streamId_get(IntPtr hResult);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate Double SIMPLELPR_ProcessorPoolResult_timestamp_get(IntPtr hResult);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate float SIMPLELPR_ProcessorPool_contrastSensitivityFactor_get(IntPtr hPool);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate Int32 SIMPLELPR_ProcessorPool_contrastSensitivityFactor_set(IntPtr hPool, float fFactor);

		/// <summary>
		/// The native side returns a pointer to a wide string through ppcwsCode. The countryCode
		/// wrappers only decode it when the returned value is positive.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate Int32 SIMPLELPR_ProcessorPool_countryCode_get(IntPtr hPool, UInt32 id, out IntPtr ppcwsCode);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate Int32 SIMPLELPR_ProcessorPool_countryFromIdWeight_get(IntPtr hPool, UInt32 id, [MarshalAs(UnmanagedType.R4)] out float pfWeight);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate Int32 SIMPLELPR_ProcessorPool_countryFromIdWeight_set(IntPtr hPool, UInt32 id, float fWeight);

		/// <summary>
		/// Wide-string parameters like this one are always fed through adapt_string by their
		/// wrappers, so on Linux the marshalled bytes already form 4-byte characters.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate Int32 SIMPLELPR_ProcessorPool_countryFromStringWeight_get(IntPtr hPool, [MarshalAs(UnmanagedType.LPWStr)] string id, [MarshalAs(UnmanagedType.R4)] out float fWeight);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate Int32 SIMPLELPR_ProcessorPool_countryFromStringWeight_set(IntPtr hPool, [MarshalAs(UnmanagedType.LPWStr)] string id, float fWeight);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate Int32 SIMPLELPR_ProcessorPool_cropToPlateRegionEnabled_get(IntPtr hPool);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate void SIMPLELPR_ProcessorPool_cropToPlateRegionEnabled_set(IntPtr hPool, Int32 bEnabled);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate Int32 SIMPLELPR_ProcessorPool_launchAnalyzeBuffer(IntPtr hPool, Int32 nStreamId, UInt32 uRequestId, Double fTimestampInSec, Int32 nTimeoutInMs, IntPtr pcvImgData, UInt32 widthStep, UInt32 width, UInt32 height);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate Int32 SIMPLELPR_ProcessorPool_launchAnalyzeBuffer_C3(IntPtr hPool, Int32 nStreamId, UInt32 uRequestId, Double fTimestampInSec, Int32 nTimeoutInMs, IntPtr pcvImgData, UInt32 widthStep, UInt32 width, UInt32 height, float fWeight0, float fWeight1, float fWeight2);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate Int32 SIMPLELPR_ProcessorPool_launchAnalyzeBuffer_C4(IntPtr hPool, Int32 nStreamId, UInt32 uRequestId, Double fTimestampInSec, Int32 nTimeoutInMs, IntPtr pcvImgData, UInt32 widthStep, UInt32 width, UInt32 height, float fWeight0, float fWeight1, float fWeight2);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate Int32 SIMPLELPR_ProcessorPool_launchAnalyzeEncImage(IntPtr hPool, Int32 nStreamId, UInt32 uRequestId, Double fTimestampInSec, Int32 nTimeoutInMs, IntPtr pcvEncImgData, UInt32 cEncImgSize);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate Int32 SIMPLELPR_ProcessorPool_launchAnalyzeFile(IntPtr hPool, Int32 nStreamId, UInt32 uRequestId, Double fTimestampInSec, Int32 nTimeoutInMs, [MarshalAs(UnmanagedType.LPWStr)] string pcwsImgPath);

		/// <summary>
		/// pcRoI is a raw pointer rather than a struct, so the wrapper can pass IntPtr.Zero for "no
		/// region" or a pointer to a marshalled SIMPLELPR_Rect.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate Int32 SIMPLELPR_ProcessorPool_launchAnalyzeVideoFrame(IntPtr hPool, Int32 nStreamId, UInt32 uRequestId, Int32 nTimeoutInMs, IntPtr hVideoFrame, IntPtr pcRoI);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate UInt32 SIMPLELPR_ProcessorPool_numSupportedCountries_get(IntPtr hPool);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate UInt32 SIMPLELPR_ProcessorPool_ongoingRequestCount_get(IntPtr hPool, Int32 nStreamId);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate Int32 SIMPLELPR_ProcessorPool_plateRegionDetectionEnabled_get(IntPtr hPool);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate void SIMPLELPR_ProcessorPool_plateRegionDetectionEnabled_set(IntPtr hPool, Int32 bEnabled);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate IntPtr SIMPLELPR_ProcessorPool_pollNextResult(IntPtr hPool, Int32 nStreamId, Int32 nTimeoutInMs);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate Int32 SIMPLELPR_ProcessorPool_realizeCountryWeights(IntPtr hPool);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate IntPtr SIMPLELPR_Processor_analyzeBuffer(IntPtr hProcessor, IntPtr pcvImgData, UInt32 widthStep, UInt32 width, UInt32 height);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate IntPtr SIMPLELPR_Processor_analyzeBuffer_C3(IntPtr hProcessor, IntPtr pcvImgData, UInt32 widthStep, UInt32 width, UInt32 height, float fWeight0, float fWeight1, float fWeight2);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate IntPtr SIMPLELPR_Processor_analyzeBuffer_C4(IntPtr hProcessor, IntPtr pcvImgData, UInt32 widthStep, UInt32 width, UInt32 height, float fWeight0, float fWeight1, float fWeight2);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate IntPtr SIMPLELPR_Processor_analyzeEncImage(IntPtr hProcessor, IntPtr pcvEncImgData, UInt32 cEncImgSize);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate IntPtr SIMPLELPR_Processor_analyzeFile(IntPtr hProcessor, [MarshalAs(UnmanagedType.LPWStr)] string pcwsImgPath);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate IntPtr SIMPLELPR_Processor_analyzeVideoFrame(IntPtr hProcessor, IntPtr hVideoFrame, IntPtr pcRoI);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate float SIMPLELPR_Processor_contrastSensitivityFactor_get(IntPtr hProcessor);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate Int32 SIMPLELPR_Processor_contrastSensitivityFactor_set(IntPtr hProcessor, float fFactor);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate Int32 SIMPLELPR_Processor_countryCode_get(IntPtr hProcessor, UInt32 id, out IntPtr ppcwsCode);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate Int32 SIMPLELPR_Processor_countryFromIdWeight_get(IntPtr hProcessor, UInt32 id, [MarshalAs(UnmanagedType.R4)] out float pfWeight);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate Int32 SIMPLELPR_Processor_countryFromIdWeight_set(IntPtr hProcessor, UInt32 id, float fWeight);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate Int32 SIMPLELPR_Processor_countryFromStringWeight_get(IntPtr hProcessor, [MarshalAs(UnmanagedType.LPWStr)] string id, [MarshalAs(UnmanagedType.R4)] out float fWeight);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate Int32 SIMPLELPR_Processor_countryFromStringWeight_set(IntPtr hProcessor, [MarshalAs(UnmanagedType.LPWStr)] string id, float fWeight);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate Int32 SIMPLELPR_Processor_cropToPlateRegionEnabled_get(IntPtr hProcessor);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate void SIMPLELPR_Processor_cropToPlateRegionEnabled_set(IntPtr hProcessor, Int32 bEnabled);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate UInt32 SIMPLELPR_Processor_numSupportedCountries_get(IntPtr hProcessor);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate Int32 SIMPLELPR_Processor_plateRegionDetectionEnabled_get(IntPtr hProcessor);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate void SIMPLELPR_Processor_plateRegionDetectionEnabled_set(IntPtr hProcessor, Int32 bEnabled);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate Int32 SIMPLELPR_Processor_realizeCountryWeights(IntPtr hProcessor);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate void SIMPLELPR_ReferenceCounted_addRef(IntPtr hObj);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate void SIMPLELPR_ReferenceCounted_release(IntPtr hObj);

		/// <summary>
		/// The setup struct is passed by reference, so the native side receives a pointer to a
		/// marshalled copy of the parameter block.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate IntPtr SIMPLELPR_Setup([MarshalAs(UnmanagedType.Struct)] ref SIMPLELPR_Engine_Setup_Parms pSetupParms);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate UInt32 SIMPLELPR_TrackedPlateCandidate_firstDetectionFrameId_get(IntPtr hTrackedPlateCandidate);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate Double SIMPLELPR_TrackedPlateCandidate_firstDetectionTimestamp_get(IntPtr hTrackedPlateCandidate);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate UInt32 SIMPLELPR_TrackedPlateCandidate_newestDetectionFrameId_get(IntPtr hTrackedPlateCandidate);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate Double SIMPLELPR_TrackedPlateCandidate_newestDetectionTimestamp_get(IntPtr hTrackedPlateCandidate);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate IntPtr SIMPLELPR_TrackedPlateCandidate_representativeCandidate_get(IntPtr hTrackedPlateCandidate);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate UInt32 SIMPLELPR_TrackedPlateCandidate_representativeFrameId_get(IntPtr hTrackedPlateCandidate);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate IntPtr SIMPLELPR_TrackedPlateCandidate_representativeThumbnail_get(IntPtr hTrackedPlateCandidate);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate Double SIMPLELPR_TrackedPlateCandidate_representativeTimestamp_get(IntPtr hTrackedPlateCandidate);

		/// <summary>
		/// Four 32-bit components filled by versionNumber_get through an out parameter. The meaning
		/// of each component is defined by the native side.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack=8)]
		public struct SIMPLELPR_VersionNumber
		{
			public UInt32 A;
			public UInt32 B;
			public UInt32 C;
			public UInt32 D;
		}

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate IntPtr SIMPLELPR_VideoFrame_data_get(IntPtr hVideoFrame);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate Shimmy.SIMPLELPR_FrameFormat SIMPLELPR_VideoFrame_format_get(IntPtr hVideoFrame);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate UInt32 SIMPLELPR_VideoFrame_height_get(IntPtr hVideoFrame);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate void SIMPLELPR_VideoFrame_saveAsJPEG(IntPtr hVideoFrame, [MarshalAs(UnmanagedType.LPWStr)] string pcwsImgPath, Int32 nQuality);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate UInt32 SIMPLELPR_VideoFrame_sequenceNumber_get(IntPtr hVideoFrame);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate Double SIMPLELPR_VideoFrame_timestamp_get(IntPtr hVideoFrame);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate UInt32 SIMPLELPR_VideoFrame_widthStep_get(IntPtr hVideoFrame);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate UInt32 SIMPLELPR_VideoFrame_width_get(IntPtr hVideoFrame);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate Int32 SIMPLELPR_VideoSource_isLiveSource_get(IntPtr hVideoSource);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate IntPtr SIMPLELPR_VideoSource_nextFrame_get(IntPtr hVideoSource);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate Int32 SIMPLELPR_VideoSource_reconnect(IntPtr hVideoSource);

		/// <summary>
		/// Values start at 0 and increase by one, in the order declared. They are returned as-is by
		/// the video source state getter, so the order has to match the native enumeration.
		/// </summary>
		public enum SimpleLPR_VideoSourceState
		{
			SIMPLELPR_VIDEO_SOURCE_STATE_INIT = 0,
			SIMPLELPR_VIDEO_SOURCE_STATE_OPEN,
			SIMPLELPR_VIDEO_SOURCE_STATE_EOF,
			SIMPLELPR_VIDEO_SOURCE_STATE_IO_ERROR,
			SIMPLELPR_VIDEO_SOURCE_STATE_ERROR
	    };

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate Shimmy.SimpleLPR_VideoSourceState SIMPLELPR_VideoSource_state_get(IntPtr hVideoSource);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate Int32 SIMPLELPR_countryCode_get(IntPtr hEngine, UInt32 id, out IntPtr ppcwsCode);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate Int32 SIMPLELPR_countryFromIdWeight_get(IntPtr hEngine, UInt32 id, [MarshalAs(UnmanagedType.R4)] out float pfWeight);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate Int32 SIMPLELPR_countryFromIdWeight_set(IntPtr hEngine, UInt32 id, float fWeight);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate Int32 SIMPLELPR_countryFromStringWeight_get(IntPtr hEngine, [MarshalAs(UnmanagedType.LPWStr)] string id, [MarshalAs(UnmanagedType.R4)] out float fWeight);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate Int32 SIMPLELPR_countryFromStringWeight_set(IntPtr hEngine, [MarshalAs(UnmanagedType.LPWStr)] string id, float fWeight);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate IntPtr SIMPLELPR_createPlateCandidateTracker(IntPtr hEngine, [MarshalAs(UnmanagedType.Struct)] ref SIMPLELPR_PlateCandidateTracker_Setup_Parms pParms);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate IntPtr SIMPLELPR_createProcessor(IntPtr hEngine);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate IntPtr SIMPLELPR_createProcessorPool(IntPtr hEngine, UInt32 cProcessors);

		/// <summary>
		/// bClear is passed as a 32-bit integer flag rather than a bool, so callers pass 0 or a
		/// non-zero value.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate IntPtr SIMPLELPR_lastError_get(IntPtr hEngine, UInt32 bClear);

		/// <summary>
		/// Unlike the other error getter, this one takes no engine handle, so it can be queried
		/// even when no engine object exists.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate IntPtr SIMPLELPR_lastGlobalError_get(UInt32 bClear);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate UInt32 SIMPLELPR_numSupportedCountries_get(IntPtr hEngine);

		/// <summary>
		/// The URI is re-encoded by adapt_string in the wrapper, and the frame format is passed as
		/// its integer value. The two caps are plain Int32 values passed through unchanged.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate IntPtr SIMPLELPR_openVideoSource(IntPtr hEngine, [MarshalAs(UnmanagedType.LPWStr)] string uri, Shimmy.SIMPLELPR_FrameFormat format, Int32 maxWidthCap, Int32 maxHeightCap);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate Int32 SIMPLELPR_productKeyFromBuffer_set(IntPtr hEngine, IntPtr key, UInt32 keySize);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate Int32 SIMPLELPR_productKeyFromFile_set(IntPtr hEngine, [MarshalAs(UnmanagedType.LPWStr)] string productKeyPath);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate Int32 SIMPLELPR_realizeCountryWeights(IntPtr hEngine);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate Int32 SIMPLELPR_versionNumber_get(IntPtr hEngine, [MarshalAs(UnmanagedType.Struct)] out SIMPLELPR_VersionNumber pVersion);

		#endregion Pinvoke delegates

		#region wrapper methods for Pinvoke delegates

		/// <summary>
		/// Guarded by the handle check, so after cleanup this becomes a no-op instead of calling
		/// into an unloaded module. The other wrappers have no such check and assume the library is
		/// still loaded.
		/// </summary>
		public void ReferenceCounted_addRef(IntPtr hObj)
		{
			if(_hSimpleLPRNative != IntPtr.Zero)
			{
		_SIMPLELPR_ReferenceCounted_addRef(hObj);
			}
		}

		/// <summary>
		/// Same guard as addRef. Managed objects that release native handles late, for example
		/// during finalization after Dispose, therefore do not call into freed code.
		/// </summary>
		public void ReferenceCounted_release(IntPtr hObj)
		{
			if(_hSimpleLPRNative != IntPtr.Zero)
			{
		_SIMPLELPR_ReferenceCounted_release(hObj);
			}
		}

		/// <summary>
		/// This and the wrappers that follow are direct pass-throughs. The initial value of rv is
		/// always replaced by the delegate's result, so it is never what gets returned.
		/// </summary>
		public UInt32 ErrorInfo_errorCode_get(IntPtr hErrInfo)
		{
		UInt32 rv = 0;

		rv = _SIMPLELPR_ErrorInfo_errorCode_get(hErrInfo);
		return rv;
		}

		/// <summary>
		/// The description comes back as a native pointer and is decoded by ptr_to_string according
		/// to the platform's wide-character width.
		/// </summary>
		public String ErrorInfo_description_get(IntPtr hErrInfo)
		{
		String rv = "";
		IntPtr pStr;
		pStr = _SIMPLELPR_ErrorInfo_description_get(hErrInfo);
		rv = ptr_to_string(pStr);
		return rv;
		}

		public UInt32 VideoFrame_sequenceNumber_get(IntPtr hVideoFrame)
		{
		UInt32 rv = 0;

		rv = _SIMPLELPR_VideoFrame_sequenceNumber_get(hVideoFrame);
		return rv;
		}

		public double VideoFrame_timestamp_get(IntPtr hVideoFrame)
		{
		double rv = 0.0;

		rv = _SIMPLELPR_VideoFrame_timestamp_get(hVideoFrame);
		return rv;
		}

		public Shimmy.SIMPLELPR_FrameFormat VideoFrame_format_get(IntPtr hVideoFrame)
		{
		Shimmy.SIMPLELPR_FrameFormat rv = 0;

		rv = _SIMPLELPR_VideoFrame_format_get(hVideoFrame);
		return rv;
		}

		public UInt32 VideoFrame_width_get(IntPtr hVideoFrame)
		{
		UInt32 rv = 0;

		rv = _SIMPLELPR_VideoFrame_width_get(hVideoFrame);
		return rv;
		}

		public UInt32 VideoFrame_height_get(IntPtr hVideoFrame)
		{
		UInt32 rv = 0;

		rv = _SIMPLELPR_VideoFrame_height_get(hVideoFrame);
		return rv;
		}

		public UInt32 VideoFrame_widthStep_get(IntPtr hVideoFrame)
		{
		UInt32 rv = 0;

		rv = _SIMPLELPR_VideoFrame_widthStep_get(hVideoFrame);
		return rv;
		}

		public IntPtr VideoFrame_data_get(IntPtr hVideoFrame)
		{
		IntPtr rv = IntPtr.Zero;

		rv = _SIMPLELPR_VideoFrame_data_get(hVideoFrame);
		return rv;
		}

		/// <summary>
		/// The path is re-encoded by adapt_string before marshalling. nQuality is passed through
		/// unchanged, with no range check on the managed side.
		/// </summary>
		public void VideoFrame_saveAsJPEG(IntPtr hVideoFrame, string pcwsImgPath, Int32 nQuality)
		{
		_SIMPLELPR_VideoFrame_saveAsJPEG(hVideoFrame, adapt_string(pcwsImgPath), nQuality);
		}

		public Int32 VideoSource_isLiveSource_get(IntPtr hVideoSource)
		{
		Int32 rv = 0;

		rv = _SIMPLELPR_VideoSource_isLiveSource_get(hVideoSource);
		return rv;
		}

		public Shimmy.SimpleLPR_VideoSourceState VideoSource_state_get(IntPtr hVideoSource)
		{
		Shimmy.SimpleLPR_VideoSourceState rv = Shimmy.SimpleLPR_VideoSourceState.SIMPLELPR_VIDEO_SOURCE_STATE_INIT;

		rv = _SIMPLELPR_VideoSource_state_get(hVideoSource);
		return rv;
		}

		public IntPtr VideoSource_nextFrame_get(IntPtr hVideoSource)
		{
		IntPtr rv = IntPtr.Zero;

		rv = _SIMPLELPR_VideoSource_nextFrame_get(hVideoSource);
		return rv;
		}

		public Int32 VideoSource_reconnect(IntPtr hVideoSource)
		{
		Int32 rv = 0;

		rv = _SIMPLELPR_VideoSource_reconnect(hVideoSource);
		return rv;
		}

		/// <summary>
		/// Decodes the plate text the same way as the other string getters, so on Linux it is read
		/// as 4-byte characters.
		/// </summary>
		public String CountryMatch_text_get(IntPtr hCountryMatch)
		{
		String rv = "";
			IntPtr pStr = _SIMPLELPR_CountryMatch_text_get(hCountryMatch);
			rv = ptr_to_string(pStr);
		return rv;
		}

		public String CountryMatch_country_get(IntPtr hCountryMatch)
		{
		String rv = "";
		IntPtr pStr;
		pStr = _SIMPLELPR_CountryMatch_country_get(hCountryMatch);
		rv = ptr_to_string(pStr);
		return rv;
		}

		public String CountryMatch_countryISO_get(IntPtr hCountryMatch)
		{
		String rv = "";
		IntPtr pStr;
		pStr = _SIMPLELPR_CountryMatch_countryISO_get(hCountryMatch);
		rv = ptr_to_string(pStr);
		return rv;
		}

		public float CountryMatch_confidence_get(IntPtr hCountryMatch)
		{
		float rv = 0.0F;

		rv = _SIMPLELPR_CountryMatch_confidence_get(hCountryMatch);
		return rv;
		}

		/// <summary>
		/// The rectangle is filled directly by the native call through the out parameter, with no
		/// managed post-processing.
		/// </summary>
		public void CountryMatch_boundingBox_get(IntPtr hCountryMatch, out SIMPLELPR_Rect pBB)
		{
		_SIMPLELPR_CountryMatch_boundingBox_get(hCountryMatch, out pBB);
		}

		public UInt32 CountryMatch_numElements_get(IntPtr hCountryMatch)
		{
		UInt32 rv = 0;

		rv = _SIMPLELPR_CountryMatch_numElements_get(hCountryMatch);
		return rv;
		}

		/// <summary>
		/// Returns the native status unchanged. pElem is only as meaningful as that status
		/// indicates, because the wrapper does not check it.
		/// </summary>
		public Int32 CountryMatch_element_get(IntPtr hCountryMatch, UInt32 id, out SIMPLELPR_Element pElem)
		{
		Int32 rv = 0;

		rv = _SIMPLELPR_CountryMatch_element_get(hCountryMatch, id, out pElem);
		return rv;
		}

		public Int32 Candidate_brightBackground_get(IntPtr hCandidate)
		{
		Int32 rv = 0;

		rv = _SIMPLELPR_Candidate_brightBackground_get(hCandidate);
		return rv;
		}

		public void Candidate_boundingBox_get(IntPtr hCandidate, out SIMPLELPR_Rect pBB)
		{
		_SIMPLELPR_Candidate_boundingBox_get(hCandidate, out pBB);
		}

		public float Candidate_plateRegionDetectionConfidence_get(IntPtr hCandidate)
		{
		float rv = 0.0F;

		rv = _SIMPLELPR_Candidate_plateRegionDetectionConfidence_get(hCandidate);
		return rv;
		}

		/// <summary>
		/// The marshaller allocates and fills the four-element vertices array for each call.
		/// </summary>
		public void Candidate_plateRegionVertices_get(IntPtr hCandidate, out SIMPLELPR_Quad pQuad)
		{
		_SIMPLELPR_Candidate_plateRegionVertices_get(hCandidate, out pQuad);
		}

		public UInt32 Candidate_numCountryMatches_get(IntPtr hCandidate)
		{
		UInt32 rv = 0;

		rv = _SIMPLELPR_Candidate_numCountryMatches_get(hCandidate);
		return rv;
		}

		public IntPtr Candidate_countryMatch_get(IntPtr hCandidate, UInt32 id)
		{
		IntPtr rv = IntPtr.Zero;

		rv = _SIMPLELPR_Candidate_countryMatch_get(hCandidate, id);
		return rv;
		}

		public UInt32 Candidates_numCandidates_get(IntPtr hCandidates)
		{
		UInt32 rv = 0;

		rv = _SIMPLELPR_Candidates_numCandidates_get(hCandidates);
		return rv;
		}

		public IntPtr Candidates_candidate_get(IntPtr hCandidates, UInt32 id)
		{
		IntPtr rv = IntPtr.Zero;

		rv = _SIMPLELPR_Candidates_candidate_get(hCandidates, id);
		return rv;
		}

		public UInt32 Processor_numSupportedCountries_get(IntPtr hProcessor)
		{
		UInt32 rv = 0;

		rv = _SIMPLELPR_Processor_numSupportedCountries_get(hProcessor);
		return rv;
		}

		/// <summary>
		/// Turns the native out pointer into a managed string only when the status is positive.
		/// Otherwise ppcwsCode is set to null, so callers must check the return value before using
		/// the code.
		/// </summary>
		public Int32 Processor_countryCode_get(IntPtr hProcessor, UInt32 id, out String ppcwsCode)
		{
		Int32 rv = 0;
			IntPtr ppcwsCode_ = IntPtr.Zero;

			rv = _SIMPLELPR_Processor_countryCode_get(hProcessor, id, out ppcwsCode_);
			// Example: a status of 0 yields null without touching ppcwsCode_, and a status of 1
			// decodes the pointed-to string with ptr_to_string.
			ppcwsCode = (rv > 0)? ptr_to_string(ppcwsCode_) : null;

		return rv;
		}

		public Int32 Processor_countryFromIdWeight_get(IntPtr hProcessor, UInt32 id, out float pfWeight)
		{
		Int32 rv = 0;

		rv = _SIMPLELPR_Processor_countryFromIdWeight_get(hProcessor, id, out pfWeight);
		return rv;
		}

		/// <summary>
		/// Country identifiers given as strings pass through adapt_string, like every wrapper here
		/// that takes a string argument.
		/// </summary>
		public Int32 Processor_countryFromStringWeight_get(IntPtr hProcessor, string id, out float fWeight)
		{
		Int32 rv = 0;

		rv = _SIMPLELPR_Processor_countryFromStringWeight_get(hProcessor, adapt_string(id), out fWeight);
		return rv;
		}

		public Int32 Processor_countryFromIdWeight_set(IntPtr hProcessor, UInt32 id, float fWeight)
		{
		Int32 rv = 0;

		rv = _SIMPLELPR_Processor_countryFromIdWeight_set(hProcessor, id, fWeight);
		return rv;
		}

		public Int32 Processor_countryFromStringWeight_set(IntPtr hProcessor, string id, float fWeight)
		{
		Int32 rv = 0;

		rv = _SIMPLELPR_Processor_countryFromStringWeight_set(hProcessor, adapt_string(id), fWeight);
		return rv;
		}

		/// <summary>
		/// Returns the native status as-is. Weight setters and this call are separate native
		/// exports, and the wrappers impose no order between them.
		/// </summary>
		public Int32 Processor_realizeCountryWeights(IntPtr hProcessor)
		{
		Int32 rv = 0;

		rv = _SIMPLELPR_Processor_realizeCountryWeights(hProcessor);
		return rv;
		}

		public float Processor_contrastSensitivityFactor_get(IntPtr hProcessor)
		{
		float rv = 0.0F;

		rv = _SIMPLELPR_Processor_contrastSensitivityFactor_get(hProcessor);
		return rv;
		}

		public Int32 Processor_contrastSensitivityFactor_set(IntPtr hProcessor, float fFactor)
		{
		Int32 rv = 0;

		rv = _SIMPLELPR_Processor_contrastSensitivityFactor_set(hProcessor, fFactor);
		return rv;
		}

		public Int32 Processor_plateRegionDetectionEnabled_get(IntPtr hProcessor)
		{
		Int32 rv = 0;

		rv = _SIMPLELPR_Processor_plateRegionDetectionEnabled_get(hProcessor);
		return rv;
		}

		/// <summary>
		/// Boolean settings cross the boundary as Int32, and the value is passed through without
		/// normalising it to 0 or 1.
		/// </summary>
		public void Processor_plateRegionDetectionEnabled_set(IntPtr hProcessor, Int32 bEnabled)
		{
		_SIMPLELPR_Processor_plateRegionDetectionEnabled_set(hProcessor, bEnabled);
		}

		public Int32 Processor_cropToPlateRegionEnabled_get(IntPtr hProcessor)
		{
		Int32 rv = 0;

		rv = _SIMPLELPR_Processor_cropToPlateRegionEnabled_get(hProcessor);
		return rv;
		}

		public void Processor_cropToPlateRegionEnabled_set(IntPtr hProcessor, Int32 bEnabled)
		{
		_SIMPLELPR_Processor_cropToPlateRegionEnabled_set(hProcessor, bEnabled);
		}

		/// <summary>
		/// Passes a caller-owned pixel buffer by raw pointer together with its row stride and
		/// dimensions. The wrapper neither pins nor copies the data, so the caller must keep the
		/// memory valid for the duration of the call.
		/// </summary>
		public IntPtr Processor_analyzeBuffer(IntPtr hProcessor, IntPtr pcvImgData, UInt32 widthStep, UInt32 width, UInt32 height)
		{
		IntPtr rv = IntPtr.Zero;

		rv = _SIMPLELPR_Processor_analyzeBuffer(hProcessor, pcvImgData, widthStep, width, height);
		return rv;
		}

		/// <summary>
		/// The C3 and C4 variants add three float weights to the same buffer arguments. They are
		/// forwarded unchanged, and their meaning is left to the native side.
		/// </summary>
		public IntPtr Processor_analyzeBuffer_C3(IntPtr hProcessor, IntPtr pcvImgData, UInt32 widthStep, UInt32 width, UInt32 height, float fWeight0, float fWeight1, float fWeight2)
		{
		IntPtr rv = IntPtr.Zero;

		rv = _SIMPLELPR_Processor_analyzeBuffer_C3(hProcessor, pcvImgData, widthStep, width, height, fWeight0, fWeight1, fWeight2);
		return rv;
		}

		public IntPtr Processor_analyzeBuffer_C4(IntPtr hProcessor, IntPtr pcvImgData, UInt32 widthStep, UInt32 width, UInt32 height, float fWeight0, float fWeight1, float fWeight2)
		{
		IntPtr rv = IntPtr.Zero;

		rv = _SIMPLELPR_Processor_analyzeBuffer_C4(hProcessor, pcvImgData, widthStep, width, height, fWeight0, fWeight1, fWeight2);
		return rv;
		}

		/// <summary>
		/// The encoded image is passed as a pointer and a byte count, without copying, so the
		/// caller owns the memory during the call.
		/// </summary>
		public IntPtr Processor_analyzeEncImage(IntPtr hProcessor, IntPtr pcvEncImgData, UInt32 cEncImgSize)
		{
		IntPtr rv = IntPtr.Zero;

		rv = _SIMPLELPR_Processor_analyzeEncImage(hProcessor, pcvEncImgData, cEncImgSize);
		return rv;
		}

		/// <summary>
		/// The file path is re-encoded for the platform before marshalling, like every other string
		/// parameter.
		/// </summary>
		public IntPtr Processor_analyzeFile(IntPtr hProcessor, string pcwsImgPath)
		{
		IntPtr rv = IntPtr.Zero;

		rv = _SIMPLELPR_Processor_analyzeFile(hProcessor, adapt_string(pcwsImgPath));
		return rv;
		}

		/// <summary>
		/// Passing IntPtr.Zero as the region pointer tells the native call that no region of
		/// interest is supplied.
		/// </summary>
		public IntPtr Processor_analyzeVideoFrame(IntPtr hProcessor, IntPtr hVideoFrame)
		{
		IntPtr rv = IntPtr.Zero;

		rv = _SIMPLELPR_Processor_analyzeVideoFrame(hProcessor, hVideoFrame, IntPtr.Zero);
		return rv;
		}

		/// <summary>
		/// Copies the region of interest into a temporary unmanaged block, because the native
		/// export takes a pointer. The block is freed as soon as the call returns, so the pointer
		/// is only valid during this call.
		/// </summary>
		public IntPtr Processor_analyzeVideoFrame(IntPtr hProcessor, IntPtr hVideoFrame, SIMPLELPR_Rect roi)
		{
		IntPtr rv = IntPtr.Zero;

		// Marshal.SizeOf(roi) is 16 bytes for the four Int32 fields of SIMPLELPR_Rect.
		IntPtr pcRoI = Marshal.AllocHGlobal(Marshal.SizeOf(roi));

		try
		{
			// false because the freshly allocated block holds no earlier structure whose owned
			// memory would need freeing.
			Marshal.StructureToPtr(roi, pcRoI, false);

		rv = _SIMPLELPR_Processor_analyzeVideoFrame(hProcessor, hVideoFrame, pcRoI);
		}
		finally
		{
			// The finally block frees the memory even when the native call throws, so each call
			// allocates exactly once and frees exactly once.
			Marshal.FreeHGlobal(pcRoI);
		}

		return rv;
		}
		/// <summary>
		/// Result getters for the pool read fields from a handle returned by
		/// ProcessorPool_pollNextResult and forward them without change.
		/// </summary>
		public Int32 ProcessorPoolResult_streamId_get(IntPtr hResult)
		{
		Int32 rv = 0;

		rv = _SIMPLELPR_ProcessorPoolResult_streamId_get(hResult);
		return rv;
		}

		public UInt32 ProcessorPoolResult_requestId_get(IntPtr hResult)
		{
		UInt32 rv = 0;

		rv = _SIMPLELPR_ProcessorPoolResult_requestId_get(hResult);
		return rv;
		}

		public Double ProcessorPoolResult_timestamp_get(IntPtr hResult)
		{
		Double rv = 0;

		rv = _SIMPLELPR_ProcessorPoolResult_timestamp_get(hResult);
		return rv;
		}

		public IntPtr ProcessorPoolResult_errorInfo_get(IntPtr hResult)
		{
		IntPtr rv = IntPtr.Zero;

		rv = _SIMPLELPR_ProcessorPoolResult_errorInfo_get(hResult);
		return rv;
		}

		public IntPtr ProcessorPoolResult_candidates_get(IntPtr hResult)
		{
		IntPtr rv = IntPtr.Zero;

		rv = _SIMPLELPR_ProcessorPoolResult_candidates_get(hResult);
		return rv;
		}

		public UInt32 ProcessorPool_numSupportedCountries_get(IntPtr hPool)
		{
		UInt32 rv = 0;

		rv = _SIMPLELPR_ProcessorPool_numSupportedCountries_get(hPool);
		return rv;
		}

		/// <summary>
		/// Same decoding rule as Processor_countryCode_get: the string is read only when the status
		/// is positive, and null is returned otherwise.
		/// </summary>
		public Int32 ProcessorPool_countryCode_get(IntPtr hPool, UInt32 id, out String ppcwsCode)
		{
		Int32 rv = 0;
			IntPtr ppcwsCode_ = IntPtr.Zero;

			rv = _SIMPLELPR_ProcessorPool_countryCode_get(hPool, id, out ppcwsCode_);
			ppcwsCode = (rv > 0)? ptr_to_string(ppcwsCode_) : null;

		return rv;
		}

		public Int32 ProcessorPool_countryFromIdWeight_get(IntPtr hPool, UInt32 id, out float pfWeight)
		{
		Int32 rv = 0;

		rv = _SIMPLELPR_ProcessorPool_countryFromIdWeight_get(hPool, id, out pfWeight);
		return rv;
		}

		public Int32 ProcessorPool_countryFromStringWeight_get(IntPtr hPool, string id, out float fWeight)
		{
		Int32 rv = 0;

		rv = _SIMPLELPR_ProcessorPool_countryFromStringWeight_get(hPool, adapt_string(id), out fWeight);
		return rv;
		}

		public Int32 ProcessorPool_countryFromIdWeight_set(IntPtr hPool, UInt32 id, float fWeight)
		{
		Int32 rv = 0;

		rv = _SIMPLELPR_ProcessorPool_countryFromIdWeight_set(hPool, id, fWeight);
		return rv;
		}

		public Int32 ProcessorPool_countryFromStringWeight_set(IntPtr hPool, string id, float fWeight)
		{
		Int32 rv = 0;

		rv = _SIMPLELPR_ProcessorPool_countryFromStringWeight_set(hPool, adapt_string(id), fWeight);
		return rv;
		}

		public Int32 ProcessorPool_realizeCountryWeights(IntPtr hPool)
		{
		Int32 rv = 0;

		rv = _SIMPLELPR_ProcessorPool_realizeCountryWeights(hPool);
		return rv;
		}

		public float ProcessorPool_contrastSensitivityFactor_get(IntPtr hPool)
		{
		float rv = 0.0F;

		rv = _SIMPLELPR_ProcessorPool_contrastSensitivityFactor_get(hPool);
		return rv;
		}

		public Int32 ProcessorPool_contrastSensitivityFactor_set(IntPtr hPool, float fFactor)
		{
		Int32 rv = 0;

		rv = _SIMPLELPR_ProcessorPool_contrastSensitivityFactor_set(hPool, fFactor);
		return rv;
		}

		public Int32 ProcessorPool_plateRegionDetectionEnabled_get(IntPtr hPool)
		{
		Int32 rv = 0;

		rv = _SIMPLELPR_ProcessorPool_plateRegionDetectionEnabled_get(hPool);
		return rv;
		}

		public void ProcessorPool_plateRegionDetectionEnabled_set(IntPtr hPool, Int32 bEnabled)
		{
		_SIMPLELPR_ProcessorPool_plateRegionDetectionEnabled_set(hPool, bEnabled);
		}

		public Int32 ProcessorPool_cropToPlateRegionEnabled_get(IntPtr hPool)
		{
		Int32 rv = 0;

		rv = _SIMPLELPR_ProcessorPool_cropToPlateRegionEnabled_get(hPool);
		return rv;
		}

		public void ProcessorPool_cropToPlateRegionEnabled_set(IntPtr hPool, Int32 bEnabled)
		{
		_SIMPLELPR_ProcessorPool_cropToPlateRegionEnabled_set(hPool, bEnabled);
		}

		/// <summary>
		/// The launch wrappers return an Int32 status immediately, while results are later
		/// collected with ProcessorPool_pollNextResult for the same stream id. The path is
		/// re-encoded with adapt_string first.
		/// </summary>
		public Int32 ProcessorPool_launchAnalyzeFile(IntPtr hPool, Int32 nStreamId, UInt32 uRequestId, Double fTimestampInSec, Int32 nTimeoutInMs, string pcwsImgPath)
		{
		Int32 rv = 0;

		rv = _SIMPLELPR_ProcessorPool_launchAnalyzeFile(hPool, nStreamId, uRequestId, fTimestampInSec, nTimeoutInMs, adapt_string(pcwsImgPath));
		return rv;
		}

		/// <summary>
		/// This overload sends no region of interest, as a zero pointer. The overload below
		/// allocates one for the duration of the call.
		/// </summary>
		public Int32 ProcessorPool_launchAnalyzeVideoFrame(IntPtr hPool, Int32 nStreamId, UInt32 uRequestId, Int32 nTimeoutInMs, IntPtr hVideoFrame)
		{
		Int32 rv = 0;

		rv = _SIMPLELPR_ProcessorPool_launchAnalyzeVideoFrame(hPool, nStreamId, uRequestId, nTimeoutInMs, hVideoFrame, IntPtr.Zero);
		return rv;
		}

		/// <summary>
		/// Like the processor overload, the region block lives only until the native launch call
		/// returns. It is freed in finally whether the call returns or throws.
		/// </summary>
		public Int32 ProcessorPool_launchAnalyzeVideoFrame(IntPtr hPool, Int32 nStreamId, UInt32 uRequestId, Int32 nTimeoutInMs, IntPtr hVideoFrame, SIMPLELPR_Rect roi)
		{
		Int32 rv = 0;

		IntPtr pcRoI = Marshal.AllocHGlobal(Marshal.SizeOf(roi));

		try
		{
			Marshal.StructureToPtr(roi, pcRoI, false);
			rv = _SIMPLELPR_ProcessorPool_launchAnalyzeVideoFrame(hPool, nStreamId, uRequestId, nTimeoutInMs, hVideoFrame, pcRoI);
		}
		finally
		{
			Marshal.FreeHGlobal(pcRoI);
		}

		return rv;
		}

		public Int32 ProcessorPool_launchAnalyzeEncImage(IntPtr hPool, Int32 nStreamId, UInt32 uRequestId, Double fTimestampInSec, Int32 nTimeoutInMs, IntPtr pcvEncImgData, UInt32 cEncImgSize)
		{
		Int32 rv = 0;

		rv = _SIMPLELPR_ProcessorPool_launchAnalyzeEncImage(hPool, nStreamId, uRequestId, fTimestampInSec, nTimeoutInMs, pcvEncImgData, cEncImgSize);
		return rv;
		}

		public Int32 ProcessorPool_launchAnalyzeBuffer(IntPtr hPool, Int32 nStreamId, UInt32 uRequestId, Double fTimestampInSec, Int32 nTimeoutInMs, IntPtr pcvImgData, UInt32 widthStep, UInt32 width, UInt32 height)
		{
		Int32 rv = 0;

		rv = _SIMPLELPR_ProcessorPool_launchAnalyzeBuffer(hPool, nStreamId, uRequestId, fTimestampInSec, nTimeoutInMs, pcvImgData, widthStep, width, height);
		return rv;
		}

		public Int32 ProcessorPool_launchAnalyzeBuffer_C3(IntPtr hPool, Int32 nStreamId, UInt32 uRequestId, Double fTimestampInSec, Int32 nTimeoutInMs, IntPtr pcvImgData, UInt32 widthStep, UInt32 width, UInt32 height, float fWeight0, float fWeight1, float fWeight2)
		{
		Int32 rv = 0;

		rv = _SIMPLELPR_ProcessorPool_launchAnalyzeBuffer_C3(hPool, nStreamId, uRequestId, fTimestampInSec, nTimeoutInMs, pcvImgData, widthStep, width, height, fWeight0, fWeight1, fWeight2);
		return rv;
		}

		public Int32 ProcessorPool_launchAnalyzeBuffer_C4(IntPtr hPool, Int32 nStreamId, UInt32 uRequestId, Double fTimestampInSec, Int32 nTimeoutInMs, IntPtr pcvImgData, UInt32 widthStep, UInt32 width, UInt32 height, float fWeight0, float fWeight1, float fWeight2)
		{
		Int32 rv = 0;

		rv = _SIMPLELPR_ProcessorPool_launchAnalyzeBuffer_C4(hPool, nStreamId, uRequestId, fTimestampInSec, nTimeoutInMs, pcvImgData, widthStep, width, height, fWeight0, fWeight1, fWeight2);
		return rv;
		}

		/// <summary>
		/// Returns a raw result handle. What a zero handle means, for example a timeout with no
		/// result, is decided by the native side, and the wrapper does not interpret it.
		/// </summary>
		public IntPtr ProcessorPool_pollNextResult(IntPtr hPool, Int32 nStreamId, Int32 nTimeoutInMs)
		{
		IntPtr rv = IntPtr.Zero;

		rv = _SIMPLELPR_ProcessorPool_pollNextResult(hPool, nStreamId, nTimeoutInMs);
		return rv;
		}

		/// <summary>
		/// Counts requests for the given stream id only, and returns the native value unchanged.
		/// </summary>
		public UInt32 ProcessorPool_ongoingRequestCount_get(IntPtr hPool, Int32 nStreamId)
		{
		UInt32 rv = 0;

		rv = _SIMPLELPR_ProcessorPool_ongoingRequestCount_get(hPool, nStreamId);
		return rv;
		}

		/// <summary>
		/// The tracked-candidate getters read frame ids, timestamps in seconds and handles from a
		/// track handle taken from a tracker result.
		/// </summary>
		public UInt32 TrackedPlateCandidate_firstDetectionFrameId_get(IntPtr hTrackedPlateCandidate)
		{
		UInt32 rv = 0;

		rv = _SIMPLELPR_TrackedPlateCandidate_firstDetectionFrameId_get(hTrackedPlateCandidate);
		return rv;
		}

		public Double TrackedPlateCandidate_firstDetectionTimestamp_get(IntPtr hTrackedPlateCandidate)
		{
		Double rv = 0;

		rv = _SIMPLELPR_TrackedPlateCandidate_firstDetectionTimestamp_get(hTrackedPlateCandidate);
		return rv;
		}

		public UInt32 TrackedPlateCandidate_newestDetectionFrameId_get(IntPtr hTrackedPlateCandidate)
		{
		UInt32 rv = 0;

		rv = _SIMPLELPR_TrackedPlateCandidate_newestDetectionFrameId_get(hTrackedPlateCandidate);
		return rv;
		}

		public Double TrackedPlateCandidate_newestDetectionTimestamp_get(IntPtr hTrackedPlateCandidate)
		{
		Double rv = 0;

		rv = _SIMPLELPR_TrackedPlateCandidate_newestDetectionTimestamp_get(hTrackedPlateCandidate);
		return rv;
		}

		public UInt32 TrackedPlateCandidate_representativeFrameId_get(IntPtr hTrackedPlateCandidate)
		{
		UInt32 rv = 0;

		rv = _SIMPLELPR_TrackedPlateCandidate_representativeFrameId_get(hTrackedPlateCandidate);
		return rv;
		}

		public Double TrackedPlateCandidate_representativeTimestamp_get(IntPtr hTrackedPlateCandidate)
		{
		Double rv = 0;

		rv = _SIMPLELPR_TrackedPlateCandidate_representativeTimestamp_get(hTrackedPlateCandidate);
		return rv;
		}

		public IntPtr TrackedPlateCandidate_representativeCandidate_get(IntPtr hTrackedPlateCandidate)
		{
		IntPtr rv = IntPtr.Zero;

		rv = _SIMPLELPR_TrackedPlateCandidate_representativeCandidate_get(hTrackedPlateCandidate);
		return rv;
		}

		public IntPtr TrackedPlateCandidate_representativeThumbnail_get(IntPtr hTrackedPlateCandidate)
		{
		IntPtr rv = IntPtr.Zero;

		rv = _SIMPLELPR_TrackedPlateCandidate_representativeThumbnail_get(hTrackedPlateCandidate);
		return rv;
		}

		/// <summary>
		/// A tracker result exposes its new and closed tracks as counted lists. Callers read the
		/// count first, then fetch each entry by an index below that count.
		/// </summary>
		public UInt32 PlateCandidateTrackerResult_numNewTracks_get(IntPtr hTrackerResult)
		{
		UInt32 rv = 0;

		rv = _SIMPLELPR_PlateCandidateTrackerResult_numNewTracks_get(hTrackerResult);
		return rv;
		}

		public IntPtr PlateCandidateTrackerResult_newTrack_get(IntPtr hTrackerResult, UInt32 id)
		{
		IntPtr rv = IntPtr.Zero;

		rv = _SIMPLELPR_PlateCandidateTrackerResult_newTrack_get(hTrackerResult, id);
		return rv;
		}

		public UInt32 PlateCandidateTrackerResult_numClosedTracks_get(IntPtr hTrackerResult)
		{
		UInt32 rv = 0;

		rv = _SIMPLELPR_PlateCandidateTrackerResult_numClosedTracks_get(hTrackerResult);
		return rv;
		}

		public IntPtr PlateCandidateTrackerResult_closedTrack_get(IntPtr hTrackerResult, UInt32 id)
		{
		IntPtr rv = IntPtr.Zero;

		rv = _SIMPLELPR_PlateCandidateTrackerResult_closedTrack_get(hTrackerResult, id);
		return rv;
		}

		/// <summary>
		/// Three entry points feed one frame's candidates to the tracker: with an explicit frame id
		/// and timestamp, with a video frame handle, or with a raw pixel buffer plus its format.
		/// Each returns a tracker result handle.
		/// </summary>
		public IntPtr PlateCandidateTracker_processFrameCandidates(IntPtr hTracker, UInt32 uFrameId, Double fTimestampInSec, IntPtr hCandidates)
		{
		IntPtr rv = IntPtr.Zero;

		rv = _SIMPLELPR_PlateCandidateTracker_processFrameCandidates(hTracker, uFrameId, fTimestampInSec, hCandidates);
		return rv;
		}

		public IntPtr PlateCandidateTracker_processFrameCandidatesWithFrame(IntPtr hTracker, IntPtr hCandidates, IntPtr hVideoFrame)
		{
		IntPtr rv = IntPtr.Zero;

		rv = _SIMPLELPR_PlateCandidateTracker_processFrameCandidatesWithFrame(hTracker, hCandidates, hVideoFrame);
		return rv;
		}

		/// <summary>
		/// The format enum is passed by value as its integer, and the pixel buffer follows the same
		/// caller-owned pointer rule as the analyzeBuffer wrappers.
		/// </summary>
		public IntPtr PlateCandidateTracker_processFrameCandidatesWithBuffer(IntPtr hTracker, UInt32 uFrameId, Double fTimestampInSec, IntPtr hCandidates, SIMPLELPR_FrameFormat format, IntPtr pcvImgData, UInt32 widthStep, UInt32 width, UInt32 height)
		{
		IntPtr rv = IntPtr.Zero;

		rv = _SIMPLELPR_PlateCandidateTracker_processFrameCandidatesWithBuffer(hTracker, uFrameId, fTimestampInSec, hCandidates, format, pcvImgData, widthStep, width, height);
		return rv;
		}

		public IntPtr PlateCandidateTracker_flush(IntPtr hTracker)
		{
		IntPtr rv = IntPtr.Zero;

		rv = _SIMPLELPR_PlateCandidateTracker_flush(hTracker);
		return rv;
		}

		/// <summary>
		/// From here on the wrappers take the engine handle returned by Setup instead of a
		/// processor or pool handle. The marshalling rules are the same.
		/// </summary>
		public UInt32 numSupportedCountries_get(IntPtr hEngine)
		{
		UInt32 rv = 0;

		rv = _SIMPLELPR_numSupportedCountries_get(hEngine);
		return rv;
		}

		/// <summary>
		/// Same decoding rule as the processor and pool variants: a positive status gives a decoded
		/// string, and anything else gives null.
		/// </summary>
		public Int32 countryCode_get(IntPtr hEngine, UInt32 id, out String ppcwsCode)
		{
		Int32 rv = 0;
		IntPtr ppcwsCode_ = IntPtr.Zero;

		rv = _SIMPLELPR_countryCode_get(hEngine, id, out ppcwsCode_);
		ppcwsCode = (rv > 0)? ptr_to_string(ppcwsCode_) : null;

		return rv;
		}

		public Int32 countryFromIdWeight_get(IntPtr hEngine, UInt32 id, out float pfWeight)
		{
		Int32 rv = 0;

		rv = _SIMPLELPR_countryFromIdWeight_get(hEngine, id, out pfWeight);
		return rv;
		}

		public Int32 countryFromStringWeight_get(IntPtr hEngine, string id, out float fWeight)
		{
		Int32 rv = 0;

		rv = _SIMPLELPR_countryFromStringWeight_get(hEngine, adapt_string(id), out fWeight);
		return rv;
		}

		public Int32 countryFromIdWeight_set(IntPtr hEngine, UInt32 id, float fWeight)
		{
		Int32 rv = 0;

		rv = _SIMPLELPR_countryFromIdWeight_set(hEngine, id, fWeight);
		return rv;
		}

		public Int32 countryFromStringWeight_set(IntPtr hEngine, string id, float fWeight)
		{
		Int32 rv = 0;

		rv = _SIMPLELPR_countryFromStringWeight_set(hEngine, adapt_string(id), fWeight);
		return rv;
		}

		public Int32 realizeCountryWeights(IntPtr hEngine)
		{
		Int32 rv = 0;

		rv = _SIMPLELPR_realizeCountryWeights(hEngine);
		return rv;
		}

		/// <summary>
		/// Returns an error-info handle whose fields are read with ErrorInfo_errorCode_get and
		/// ErrorInfo_description_get.
		/// </summary>
		public IntPtr lastError_get(IntPtr hEngine, UInt32 bClear)
		{
		IntPtr rv = IntPtr.Zero;

		rv = _SIMPLELPR_lastError_get(hEngine, bClear);
		return rv;
		}

		/// <summary>
		/// True only when try_pin found the optional export during loading. lastGlobalError_get
		/// dereferences the field without checking, so callers must test this property first.
		/// </summary>
		public bool hasLastGlobalError
		{
			get { return _SIMPLELPR_lastGlobalError_get != null; }
		}

		public IntPtr lastGlobalError_get(UInt32 bClear)
		{
		IntPtr rv = IntPtr.Zero;

		rv = _SIMPLELPR_lastGlobalError_get(bClear);
		return rv;
		}

		/// <summary>
		/// The URI goes through adapt_string, and the handle returned is the video source that the
		/// VideoSource_ wrappers operate on.
		/// </summary>
		public IntPtr openVideoSource(IntPtr hEngine, string uri, Shimmy.SIMPLELPR_FrameFormat format, Int32 maxWidthCap, Int32 maxHeightCap)
		{
		IntPtr rv = IntPtr.Zero;

		rv = _SIMPLELPR_openVideoSource(hEngine, adapt_string(uri), format, maxWidthCap, maxHeightCap);
		return rv;
		}

		public IntPtr createProcessor(IntPtr hEngine)
		{
		IntPtr rv = IntPtr.Zero;

		rv = _SIMPLELPR_createProcessor(hEngine);
		return rv;
		}

		public IntPtr createProcessorPool(IntPtr hEngine, UInt32 cProcessors)
		{
		IntPtr rv = IntPtr.Zero;

		rv = _SIMPLELPR_createProcessorPool(hEngine, cProcessors);
		return rv;
		}

		/// <summary>
		/// parms is a by-value copy, and the native call receives a pointer to that copy, so the
		/// caller's struct is never modified by the call.
		/// </summary>
		public IntPtr createPlateCandidateTracker(IntPtr hEngine, SIMPLELPR_PlateCandidateTracker_Setup_Parms parms)
		{
		IntPtr rv = IntPtr.Zero;

		rv = _SIMPLELPR_createPlateCandidateTracker(hEngine, ref parms);
		return rv;
		}

		public Int32 productKeyFromFile_set(IntPtr hEngine, string productKeyPath)
		{
		Int32 rv = 0;

		rv = _SIMPLELPR_productKeyFromFile_set(hEngine, adapt_string(productKeyPath));
		return rv;
		}

		/// <summary>
		/// The key is passed as a raw pointer and a byte count, without copying, so the buffer must
		/// stay valid during the call.
		/// </summary>
		public Int32 productKeyFromBuffer_set(IntPtr hEngine, IntPtr key, UInt32 keySize)
		{
		Int32 rv = 0;

		rv = _SIMPLELPR_productKeyFromBuffer_set(hEngine, key, keySize);
		return rv;
		}


		/// <summary>
		/// The version struct is filled through the out parameter, and the Int32 status is returned
		/// unchanged.
		/// </summary>
		public Int32 versionNumber_get(IntPtr hEngine, out SIMPLELPR_VersionNumber pVersion)
		{
		Int32 rv = 0;

		rv = _SIMPLELPR_versionNumber_get(hEngine, out pVersion);
		return rv;
		}

		/// <summary>
		/// Creates the native engine from the setup block. setupParms is a local copy passed by
		/// ref, so any native change to the struct is not visible to the caller. The returned
		/// handle is the hEngine argument for the engine-level wrappers above.
		/// </summary>
		public IntPtr Setup(SIMPLELPR_Engine_Setup_Parms setupParms)
		{
		IntPtr rv = IntPtr.Zero;

		rv = _SIMPLELPR_Setup(ref setupParms);
		return rv;
		}

		#endregion wrapper methods for Pinvoke delegates

		/// <summary>
		/// One field per native export, each filled by pin or try_pin. A field's declared delegate
		/// type decides which symbol it binds to. Each field remains null until try_load_native
		/// runs.
		/// </summary>
		private SIMPLELPR_ReferenceCounted_addRef _SIMPLELPR_ReferenceCounted_addRef;
		private SIMPLELPR_ReferenceCounted_release _SIMPLELPR_ReferenceCounted_release;
		private SIMPLELPR_ErrorInfo_errorCode_get _SIMPLELPR_ErrorInfo_errorCode_get;
		private SIMPLELPR_ErrorInfo_description_get _SIMPLELPR_ErrorInfo_description_get;
		private SIMPLELPR_VideoFrame_sequenceNumber_get _SIMPLELPR_VideoFrame_sequenceNumber_get;
		private SIMPLELPR_VideoFrame_timestamp_get _SIMPLELPR_VideoFrame_timestamp_get;
		private SIMPLELPR_VideoFrame_format_get _SIMPLELPR_VideoFrame_format_get;
		private SIMPLELPR_VideoFrame_width_get _SIMPLELPR_VideoFrame_width_get;
		private SIMPLELPR_VideoFrame_height_get _SIMPLELPR_VideoFrame_height_get;
		private SIMPLELPR_VideoFrame_widthStep_get _SIMPLELPR_VideoFrame_widthStep_get;
		private SIMPLELPR_VideoFrame_data_get _SIMPLELPR_VideoFrame_data_get;
		private SIMPLELPR_VideoFrame_saveAsJPEG _SIMPLELPR_VideoFrame_saveAsJPEG;
		private SIMPLELPR_VideoSource_isLiveSource_get _SIMPLELPR_VideoSource_isLiveSource_get;
		private SIMPLELPR_VideoSource_state_get _SIMPLELPR_VideoSource_state_get;
		private SIMPLELPR_VideoSource_nextFrame_get _SIMPLELPR_VideoSource_nextFrame_get;
		private SIMPLELPR_VideoSource_reconnect _SIMPLELPR_VideoSource_reconnect;
		private SIMPLELPR_CountryMatch_text_get _SIMPLELPR_CountryMatch_text_get;
		private SIMPLELPR_CountryMatch_country_get _SIMPLELPR_CountryMatch_country_get;
		private SIMPLELPR_CountryMatch_countryISO_get _SIMPLELPR_CountryMatch_countryISO_get;
		private SIMPLELPR_CountryMatch_confidence_get _SIMPLELPR_CountryMatch_confidence_get;
		private SIMPLELPR_CountryMatch_boundingBox_get _SIMPLELPR_CountryMatch_boundingBox_get;
		private SIMPLELPR_CountryMatch_numElements_get _SIMPLELPR_CountryMatch_numElements_get;
		private SIMPLELPR_CountryMatch_element_get _SIMPLELPR_CountryMatch_element_get;
		private SIMPLELPR_Candidate_brightBackground_get _SIMPLELPR_Candidate_brightBackground_get;
		private SIMPLELPR_Candidate_boundingBox_get _SIMPLELPR_Candidate_boundingBox_get;
		private SIMPLELPR_Candidate_plateRegionDetectionConfidence_get _SIMPLELPR_Candidate_plateRegionDetectionConfidence_get;
		private SIMPLELPR_Candidate_plateRegionVertices_get _SIMPLELPR_Candidate_plateRegionVertices_get;
		private SIMPLELPR_Candidate_numCountryMatches_get _SIMPLELPR_Candidate_numCountryMatches_get;
		private SIMPLELPR_Candidate_countryMatch_get _SIMPLELPR_Candidate_countryMatch_get;
		private SIMPLELPR_Candidates_numCandidates_get _SIMPLELPR_Candidates_numCandidates_get;
		private SIMPLELPR_Candidates_candidate_get _SIMPLELPR_Candidates_candidate_get;
		private SIMPLELPR_Processor_numSupportedCountries_get _SIMPLELPR_Processor_numSupportedCountries_get;
		private SIMPLELPR_Processor_countryCode_get _SIMPLELPR_Processor_countryCode_get;
		private SIMPLELPR_Processor_countryFromIdWeight_get _SIMPLELPR_Processor_countryFromIdWeight_get;
		private SIMPLELPR_Processor_countryFromStringWeight_get _SIMPLELPR_Processor_countryFromStringWeight_get;
		private SIMPLELPR_Processor_contrastSensitivityFactor_get _SIMPLELPR_Processor_contrastSensitivityFactor_get;
		private SIMPLELPR_Processor_contrastSensitivityFactor_set _SIMPLELPR_Processor_contrastSensitivityFactor_set;
		private SIMPLELPR_Processor_plateRegionDetectionEnabled_get _SIMPLELPR_Processor_plateRegionDetectionEnabled_get;
		private SIMPLELPR_Processor_plateRegionDetectionEnabled_set _SIMPLELPR_Processor_plateRegionDetectionEnabled_set;
		private SIMPLELPR_Processor_cropToPlateRegionEnabled_get _SIMPLELPR_Processor_cropToPlateRegionEnabled_get;
		private SIMPLELPR_Processor_cropToPlateRegionEnabled_set _SIMPLELPR_Processor_cropToPlateRegionEnabled_set;
		private SIMPLELPR_Processor_countryFromIdWeight_set _SIMPLELPR_Processor_countryFromIdWeight_set;
		private SIMPLELPR_Processor_countryFromStringWeight_set _SIMPLELPR_Processor_countryFromStringWeight_set;
		private SIMPLELPR_Processor_realizeCountryWeights _SIMPLELPR_Processor_realizeCountryWeights;
		private SIMPLELPR_Processor_analyzeBuffer _SIMPLELPR_Processor_analyzeBuffer;
		private SIMPLELPR_Processor_analyzeBuffer_C3 _SIMPLELPR_Processor_analyzeBuffer_C3;
		private SIMPLELPR_Processor_analyzeBuffer_C4 _SIMPLELPR_Processor_analyzeBuffer_C4;
		private SIMPLELPR_Processor_analyzeEncImage _SIMPLELPR_Processor_analyzeEncImage;
		private SIMPLELPR_Processor_analyzeFile _SIMPLELPR_Processor_analyzeFile;
		private SIMPLELPR_Processor_analyzeVideoFrame _SIMPLELPR_Processor_analyzeVideoFrame;
		private SIMPLELPR_ProcessorPoolResult_streamId_get _SIMPLELPR_ProcessorPoolResult_streamId_get;
		private SIMPLELPR_ProcessorPoolResult_requestId_get _SIMPLELPR_ProcessorPoolResult_requestId_get;
		private SIMPLELPR_ProcessorPoolResult_timestamp_get _SIMPLELPR_ProcessorPoolResult_timestamp_get;
		private SIMPLELPR_ProcessorPoolResult_errorInfo_get _SIMPLELPR_ProcessorPoolResult_errorInfo_get;
		private SIMPLELPR_ProcessorPoolResult_candidates_get _SIMPLELPR_ProcessorPoolResult_candidates_get;
		private SIMPLELPR_ProcessorPool_numSupportedCountries_get _SIMPLELPR_ProcessorPool_numSupportedCountries_get;
		private SIMPLELPR_ProcessorPool_countryCode_get _SIMPLELPR_ProcessorPool_countryCode_get;
		private SIMPLELPR_ProcessorPool_countryFromIdWeight_get _SIMPLELPR_ProcessorPool_countryFromIdWeight_get;
		private SIMPLELPR_ProcessorPool_countryFromStringWeight_get _SIMPLELPR_ProcessorPool_countryFromStringWeight_get;
		private SIMPLELPR_ProcessorPool_countryFromIdWeight_set _SIMPLELPR_ProcessorPool_countryFromIdWeight_set;
		private SIMPLELPR_ProcessorPool_countryFromStringWeight_set _SIMPLELPR_ProcessorPool_countryFromStringWeight_set;
		private SIMPLELPR_ProcessorPool_realizeCountryWeights _SIMPLELPR_ProcessorPool_realizeCountryWeights;
		private SIMPLELPR_ProcessorPool_contrastSensitivityFactor_get _SIMPLELPR_ProcessorPool_contrastSensitivityFactor_get;
		private SIMPLELPR_ProcessorPool_contrastSensitivityFactor_set _SIMPLELPR_ProcessorPool_contrastSensitivityFactor_set;
		private SIMPLELPR_ProcessorPool_plateRegionDetectionEnabled_get _SIMPLELPR_ProcessorPool_plateRegionDetectionEnabled_get;
		private SIMPLELPR_ProcessorPool_plateRegionDetectionEnabled_set _SIMPLELPR_ProcessorPool_plateRegionDetectionEnabled_set;
		private SIMPLELPR_ProcessorPool_cropToPlateRegionEnabled_get _SIMPLELPR_ProcessorPool_cropToPlateRegionEnabled_get;
		private SIMPLELPR_ProcessorPool_cropToPlateRegionEnabled_set _SIMPLELPR_ProcessorPool_cropToPlateRegionEnabled_set;
		private SIMPLELPR_ProcessorPool_launchAnalyzeFile _SIMPLELPR_ProcessorPool_launchAnalyzeFile;
		private SIMPLELPR_ProcessorPool_launchAnalyzeVideoFrame _SIMPLELPR_ProcessorPool_launchAnalyzeVideoFrame;
		private SIMPLELPR_ProcessorPool_launchAnalyzeEncImage _SIMPLELPR_ProcessorPool_launchAnalyzeEncImage;
		private SIMPLELPR_ProcessorPool_launchAnalyzeBuffer _SIMPLELPR_ProcessorPool_launchAnalyzeBuffer;
		private SIMPLELPR_ProcessorPool_launchAnalyzeBuffer_C3 _SIMPLELPR_ProcessorPool_launchAnalyzeBuffer_C3;
		private SIMPLELPR_ProcessorPool_launchAnalyzeBuffer_C4 _SIMPLELPR_ProcessorPool_launchAnalyzeBuffer_C4;
		private SIMPLELPR_ProcessorPool_pollNextResult _SIMPLELPR_ProcessorPool_pollNextResult;
		private SIMPLELPR_ProcessorPool_ongoingRequestCount_get _SIMPLELPR_ProcessorPool_ongoingRequestCount_get;
		private SIMPLELPR_TrackedPlateCandidate_firstDetectionFrameId_get _SIMPLELPR_TrackedPlateCandidate_firstDetectionFrameId_get;
		private SIMPLELPR_TrackedPlateCandidate_firstDetectionTimestamp_get _SIMPLELPR_TrackedPlateCandidate_firstDetectionTimestamp_get;
		private SIMPLELPR_TrackedPlateCandidate_newestDetectionFrameId_get _SIMPLELPR_TrackedPlateCandidate_newestDetectionFrameId_get;
		private SIMPLELPR_TrackedPlateCandidate_newestDetectionTimestamp_get _SIMPLELPR_TrackedPlateCandidate_newestDetectionTimestamp_get;
		private SIMPLELPR_TrackedPlateCandidate_representativeFrameId_get _SIMPLELPR_TrackedPlateCandidate_representativeFrameId_get;
		private SIMPLELPR_TrackedPlateCandidate_representativeTimestamp_get _SIMPLELPR_TrackedPlateCandidate_representativeTimestamp_get;
		private SIMPLELPR_TrackedPlateCandidate_representativeCandidate_get _SIMPLELPR_TrackedPlateCandidate_representativeCandidate_get;
		private SIMPLELPR_TrackedPlateCandidate_representativeThumbnail_get _SIMPLELPR_TrackedPlateCandidate_representativeThumbnail_get;
		private SIMPLELPR_PlateCandidateTrackerResult_numNewTracks_get _SIMPLELPR_PlateCandidateTrackerResult_numNewTracks_get;
		private SIMPLELPR_PlateCandidateTrackerResult_newTrack_get _SIMPLELPR_PlateCandidateTrackerResult_newTrack_get;
		private SIMPLELPR_PlateCandidateTrackerResult_numClosedTracks_get _SIMPLELPR_PlateCandidateTrackerResult_numClosedTracks_get;
		private SIMPLELPR_PlateCandidateTrackerResult_closedTrack_get _SIMPLELPR_PlateCandidateTrackerResult_closedTrack_get;
		private SIMPLELPR_PlateCandidateTracker_processFrameCandidates _SIMPLELPR_PlateCandidateTracker_processFrameCandidates;
		private SIMPLELPR_PlateCandidateTracker_processFrameCandidatesWithFrame _SIMPLELPR_PlateCandidateTracker_processFrameCandidatesWithFrame;
		private SIMPLELPR_PlateCandidateTracker_processFrameCandidatesWithBuffer _SIMPLELPR_PlateCandidateTracker_processFrameCandidatesWithBuffer;
		private SIMPLELPR_PlateCandidateTracker_flush _SIMPLELPR_PlateCandidateTracker_flush;
		private SIMPLELPR_numSupportedCountries_get _SIMPLELPR_numSupportedCountries_get;
		private SIMPLELPR_countryCode_get _SIMPLELPR_countryCode_get;
		private SIMPLELPR_countryFromIdWeight_get _SIMPLELPR_countryFromIdWeight_get;
		private SIMPLELPR_countryFromStringWeight_get _SIMPLELPR_countryFromStringWeight_get;
		private SIMPLELPR_countryFromIdWeight_set _SIMPLELPR_countryFromIdWeight_set;
		private SIMPLELPR_countryFromStringWeight_set _SIMPLELPR_countryFromStringWeight_set;
		private SIMPLELPR_realizeCountryWeights _SIMPLELPR_realizeCountryWeights;
		private SIMPLELPR_lastError_get _SIMPLELPR_lastError_get;
		/// <summary>
		/// This is the only field that can legitimately stay null after a successful load, because
		/// it is bound with try_pin.
		/// </summary>
		private SIMPLELPR_lastGlobalError_get _SIMPLELPR_lastGlobalError_get;
		private SIMPLELPR_openVideoSource _SIMPLELPR_openVideoSource;
		private SIMPLELPR_createProcessor _SIMPLELPR_createProcessor;
		private SIMPLELPR_createProcessorPool _SIMPLELPR_createProcessorPool;
		private SIMPLELPR_createPlateCandidateTracker _SIMPLELPR_createPlateCandidateTracker;
		private SIMPLELPR_productKeyFromFile_set _SIMPLELPR_productKeyFromFile_set;
		private SIMPLELPR_productKeyFromBuffer_set _SIMPLELPR_productKeyFromBuffer_set;
		private SIMPLELPR_versionNumber_get _SIMPLELPR_versionNumber_get;
		private SIMPLELPR_Setup _SIMPLELPR_Setup;

		//Reference counting for this wrapper class
		public void onNewRef()
		{
			// Interlocked keeps the count exact when wrapper objects are created and released on
			// several threads. The finalizer reads this count to decide whether the library may be
			// unloaded yet.
			System.Threading.Interlocked.Increment(ref _cRefs);
		}

		public void onReleaseRef()
		{
			// Each onNewRef must be matched by exactly one onReleaseRef. An unmatched increment
			// keeps the finalizer re-registering, so the library is never unloaded.
			System.Threading.Interlocked.Decrement(ref _cRefs);
		}

		/// <summary>
		/// Number of live wrapper objects that depend on this loader. It is read by the finalizer
		/// without locking.
		/// </summary>
		private volatile int _cRefs = 0;

		/// <summary>
		/// Loads from one folder given by the caller. The file search goes through
		/// try_find_library, so the folder itself, its runtimes subfolder and its native subfolder
		/// are all tried.
		/// </summary>
		private void setup(string sNativeFolderPath)
		{
			// setup native calls
			if (_hSimpleLPRNative == IntPtr.Zero)
			{
				bool bGoodLoad = false;

				string sNativeFilePath =
					try_find_library(sNativeFolderPath);

				// An empty path means no candidate file existed, so try_load_native is skipped and
				// the not-found message is used below.
				if (sNativeFilePath.Length > 0)
				{
					bGoodLoad = try_load_native(sNativeFilePath);
				}

				if (!bGoodLoad)
				{
					// Distinguishes a missing file from a file that exists but failed to load, for
					// example because a dependency is missing. The two cases get different
					// messages.
					if (sNativeFilePath.Length == 0)
					{
						throw new Exception(gcMsgNativeNotFound_);
					}
					else
					{
						// IntPtr.Size of 4 means a 32-bit process, which selects the x86 message.
						// On Linux both fields hold the same text.
						throw new Exception((IntPtr.Size == 4) ?
							gcMsgCouldNotLoadNativex86_ : gcMsgCouldNotLoadNativex64_);
					}
				}
			}
		}

		/// <summary>
		/// Probes every entry of gcLookupNativePaths in order, stopping at the first folder where
		/// try_find_library finds the file. Each entry is expanded into three candidates, so up to
		/// fifteen file paths are checked before failing.
		/// </summary>
		private void setup()
		{
			// setup native calls
			if (_hSimpleLPRNative == IntPtr.Zero)
			{
				string sNativeFilePath = string.Empty;

				// All relative lookup entries are resolved against the folder containing this
				// assembly, not the current working directory.
				string sLibraryFolder = executing_assembly_folder_get();

				// Interpolate the candidate paths...
				for (int ctr = 0; ctr < gcLookupNativePaths.Count &&
					sNativeFilePath.Length == 0; ctr++)
				{
					// Replaces only a leading dot that stands alone or is followed by a slash.
					// Example: with sLibraryFolder "/opt/app/bin", "./../../lib" becomes
					// "/opt/app/bin/../../lib" and "." becomes "/opt/app/bin", while "../x" would
					// be left unchanged.
					string sFolder = Regex.Replace(
						gcLookupNativePaths[ctr],
						@"^\.(?=([\\/]|$))",
						sLibraryFolder);

					// The loop condition stops at the first non-empty result, so an earlier entry
					// takes priority over every later one.
					sNativeFilePath = try_find_library(sFolder);
				}

				bool bGoodLoad = false;
				if (sNativeFilePath.Length > 0)
				{
					bGoodLoad = try_load_native(sNativeFilePath);
				}

				if (!bGoodLoad)
				{
					if (sNativeFilePath.Length == 0)
					{
						throw new Exception(gcMsgNativeNotFound_);
					}
					else
					{
						throw new Exception((IntPtr.Size == 4) ?
							gcMsgCouldNotLoadNativex86_ : gcMsgCouldNotLoadNativex64_);
					}
				}
			}
		}

		// platform specific constants for the libraries we wish to access 
		private static WorkingOSPlatform osPlatform_;
		/// <summary>
		/// The file name appended to each candidate folder. It is chosen once by the static
		/// constructor for the current platform.
		/// </summary>
		private static string libName_;

		// error strings
		private static string gcMsgNativeNotFound_;
		/// <summary>
		/// The two load-failure messages are selected by process bitness in both setup overloads.
		/// On Linux the static constructor gives both fields the same text.
		/// </summary>
		private static string gcMsgCouldNotLoadNativex86_;
		private static string gcMsgCouldNotLoadNativex64_;

		// windows
		private const string gcWindowsMsgNativeNotFound =
			"libSimpleLPR3.dll not found. " +
				"Check that the contents of the 'runtimes' folder is accessible. " +
				"In case you can not find it in your application folder please copy " +
				"the full contents of the 'runtimes' folder to the same directory " +
				"where SimpleLPR3.dll is located in your application. " +
				"Depending on the project configuration Visual Studio can make a local " +
				"copy of referenced assemblies, in that case you should also copy the " +
				"'runtimes' folder there. " +
				"The 'runtimes' folder in the SDK can be found in " +
				"[PROGRAM FILES]\\Belrovo\\SimpleLPR 3.5\\bin";

		/// <summary>
		/// The Windows load-failure text differs only by architecture, matching the process bitness
		/// that picks it.
		/// </summary>
		private const string gcWindowsMsgCouldNotLoadNativex86 =
			"Unable to load libSimpleLPR3.dll. " +
				"Verify that the Visual C++ 2022 redistributable runtime for x86 " +
				"has been installed in your system.";

		private const string gcWindowsMsgCouldNotLoadNativex64 =
			"Unable to load libSimpleLPR3.dll. " +
				"Verify that the Visual C++ 2022 redistributable runtime for x64 " +
				"has been installed in your system.";

		// linux
		private const string gcLinuxMsgNativeNotFound =
			"libSimpleLPR3.so not found. " +
				"Check that the contents of the 'runtimes' folder is accessible. " +
				"In case you can not find it in your application folder please copy " +
				"the full contents of the 'runtimes' folder to the same directory " +
				"where SimpleLPR3.so is located in your application.";
		
		private const string gcLinuxMsgCouldNotLoadNative =
			"Unable to load libSimpleLPR3.so";

		// init platform specific settings
		static Shimmy()
		{
			// Runs once before any use of the class. It picks the platform, and with it the
			// library file name and the messages that the loaders use. Windows is checked before
			// Linux.
			osPlatform_ =
				RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ?
					WorkingOSPlatform.Windows :
					RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ?
						WorkingOSPlatform.Linux : WorkingOSPlatform.Unsupported;

			// Every static field that the loaders read is assigned here, so any added platform
			// needs its own case setting all four fields.
			switch (osPlatform_)
			{
				case WorkingOSPlatform.Windows:

					libName_ =
						"libSimpleLPR3.dll";
					gcMsgNativeNotFound_ =
						gcWindowsMsgNativeNotFound;
					gcMsgCouldNotLoadNativex86_ =
						gcWindowsMsgCouldNotLoadNativex86;
					gcMsgCouldNotLoadNativex64_ =
						gcWindowsMsgCouldNotLoadNativex64;

					break;

				case WorkingOSPlatform.Linux:

					libName_ = 
						"libSimpleLPR3.so";
					gcMsgNativeNotFound_ =
						gcLinuxMsgNativeNotFound;
					gcMsgCouldNotLoadNativex86_ =
						gcLinuxMsgCouldNotLoadNative;
					gcMsgCouldNotLoadNativex64_ =
						gcLinuxMsgCouldNotLoadNative;

					break;

				default:

					// Throwing from the static constructor makes every later use of the type fail
					// with a TypeInitializationException wrapping this message.
					throw new Exception
						(string.Format("Unsupported OS platform: {0}",
							RuntimeInformation.OSDescription));
			}
		}

		// utility to remove unneeded 'file://'
		private static string executing_assembly_folder_get()
		{
			// CodeBase is a file URI, so the scheme prefix is stripped before the string is
			// handled as a path.
			string sRetVal = Assembly.GetExecutingAssembly().CodeBase;

			if (osPlatform_ == WorkingOSPlatform.Windows)
			{
				if (sRetVal.StartsWith("file:///"))
				{
					sRetVal = sRetVal.Remove(0, 8);
				}
				else if (sRetVal.StartsWith("file://"))
				{
					sRetVal = sRetVal.Remove(0, 7);
				}
			}
			else
			{
				if (sRetVal.StartsWith("file://"))
				{
					sRetVal = sRetVal.Remove(0, 7);
				}
			}

			// Returns the folder, for example "/opt/app" for "/opt/app/x.dll". This folder is what
			// replaces the leading dot of each lookup entry.
			return Path.GetDirectoryName(sRetVal);
		}

		// candidate tree
		private const string gcReplTokenPlatform1 = "<PLATFORM1>";
		/// <summary>
		/// These tokens appear literally in gcBaseLookupNativePaths and are replaced by
		/// try_find_library. PLATFORM1 becomes "x86" or "x64", and PLATFORM2 becomes "win-" or
		/// "linux-" followed by that same architecture.
		/// </summary>
		private const string gcReplTokenPlatform2 = "<PLATFORM2>";
		/// <summary>
		/// The three layouts tried below every base folder, in this order: the folder itself, its
		/// runtimes/&lt;os-arch&gt;/native subfolder, and its native/&lt;arch&gt; subfolder. A
		/// leading "." stands for the base folder.
		/// </summary>
		private static List<string> gcBaseLookupNativePaths =
			new List<string>() {
          ".",                                       // nuget package default
				// nuget package files in there, this is when this class is directly invoked from a package on the main project...
        "./runtimes/" + gcReplTokenPlatform2 + "/native",
				// sdk native folder, used when this class is directly invoked from the main project project...
        "./native/" + gcReplTokenPlatform1,
        };

		// initial candidate paths, when autodiscovery routine was developed.
		private static List<string> gcLookupNativePaths =
			new List<string>() {
          ".",                                       // nuget package default
          "./../../lib",                             // general nuget/c#, used when this class is part of the compiled DLL
          "./../../../../../../lib",                 // legacy C#/COM package layout (<1.4.5)
          "./../../../../../bin",                    // c# build or VS Exe app, only lets the default sdk run if this class is invoked from the C# exes
          "./../../../../../../bin",                 // C#/COM native package structure
        };

		/// <summary>
		/// Returns the full path of the first existing library file under the given folder, or an
		/// empty string when none exists. Both setup overloads rely on the empty string to choose
		/// the not-found message.
		/// </summary>
		private string try_find_library(string sNativeFolderPathBase) {

			string sNativeFile = string.Empty;
			// Drops one trailing slash or backslash. The lookbehind requires at least one
			// preceding character, so a lone "/" is kept. Example: "C:\\libs\\" becomes
			// "C:\\libs".
			string sPath = Regex.Replace(sNativeFolderPathBase,
				@"(?<=.)[\\/]$",
				string.Empty);
			// Bitness is read from the pointer size of the running process, not of the operating
			// system, so a 32-bit process on a 64-bit system looks for x86 files.
			bool is32Bit = IntPtr.Size == 4;
			string platform = is32Bit ? "x86" : "x64";
			// Example: a 64-bit process on Linux gives platform "x64" and platform2 "linux-x64". A
			// 32-bit process on Windows gives "x86" and "win-x86".
			string platform2 = 
				((osPlatform_ == WorkingOSPlatform.Windows) ? "win" : "linux") +
				"-" + (is32Bit ? "x86" : "x64");

			// The loop stops as soon as a file is found, so the plain folder wins over the
			// runtimes layout, which wins over the native layout.
			for (int ctr = 0; ctr < gcBaseLookupNativePaths.Count && sNativeFile.Length == 0; ctr++)
			{
				// The entry's tokens are substituted first, then its leading dot is replaced by
				// the base folder, and finally the file name is appended. Example with "/opt/app"
				// on 64-bit Linux: the second entry becomes
				// "/opt/app/runtimes/linux-x64/native/libSimpleLPR3.so".
				string nativeLibFile = Path.Combine(
					Regex.Replace(
						Regex.Replace(
							Regex.Replace(
								gcBaseLookupNativePaths[ctr],
								gcReplTokenPlatform1,
								platform),
							gcReplTokenPlatform2,
							platform2),
						@"^\.(?=([\\/]|$))",
						sPath),
					libName_);

				// The lookup entries use forward slashes, so on Windows every "/" is turned into
				// the native separator before the existence check and before the path is returned
				// for loading.
				string nativeLibFileLocal = (osPlatform_ == WorkingOSPlatform.Windows) ?
					Regex.Replace(nativeLibFile, "/", Path.DirectorySeparatorChar.ToString()) :
					nativeLibFile;

				// Only existence is checked here. A file of the wrong architecture still counts as
				// found and only fails later in load_library.
				if (File.Exists(nativeLibFileLocal)) {
					sNativeFile = nativeLibFileLocal;
				}
			}

			return sNativeFile;
		}

		/// <summary>
		/// Unloads the module once and zeroes the handle, so repeated calls through Dispose and the
		/// finalizer do nothing after the first.
		/// </summary>
		private void cleanup()
		{
			// release loaded library
			if (_hSimpleLPRNative != IntPtr.Zero)
			{
				free_library(_hSimpleLPRNative);

				// Zeroing the handle is what turns the addRef and release wrappers into no-ops.
				// The delegate fields themselves are left as they are.
				_hSimpleLPRNative = IntPtr.Zero;
			}
		}

		//IDisposable implementation
		#region IDisposable Support
		protected virtual void Dispose(bool disposing)
		{
			// The disposing flag is ignored, so the explicit and finalizer paths perform the same
			// single step: unloading the library.
			cleanup();
		}

		public void Dispose()
		{
			// After an explicit Dispose the finalizer is suppressed, so the reference-count check
			// in ~Shimmy no longer runs. In that case the library is unloaded regardless of the
			// count.
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Defers unloading while wrapper objects still hold references, as counted by onNewRef and
		/// onReleaseRef.
		/// </summary>
		~Shimmy()
		{
			if (_cRefs > 0)
			{
				// Puts the object back in the finalization queue, so the check repeats on a later
				// collection until the count reaches zero. Only then is the library freed through
				// Dispose(false).
				GC.ReRegisterForFinalize(this);
				return;
			}

			Dispose(false);
		}

		#endregion IDisposable Support

		/// <summary>
		/// Unsupported is never stored in practice, because the static constructor throws for any
		/// platform other than Windows or Linux.
		/// </summary>
		private enum WorkingOSPlatform
		{
			Unsupported = 0,
			Windows = 1,
			Linux = 2
		}
	}
}
