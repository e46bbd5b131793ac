/* Stand-in for the native SimpleLPR engine: exports whose work is not written yet. Each records a
 * "not implemented" error and returns 0 or NULL. */
#include "slpr.h"

static long not_implemented(const char *name) { fail(NULL, ERR_INTERNAL, "%s is not implemented", name); return 0; }

EXPORT long SIMPLELPR_PlateCandidateTrackerResult_closedTrack_get(void) { return not_implemented(__func__); }
EXPORT long SIMPLELPR_PlateCandidateTrackerResult_newTrack_get(void) { return not_implemented(__func__); }
EXPORT long SIMPLELPR_PlateCandidateTrackerResult_numClosedTracks_get(void) { return not_implemented(__func__); }
EXPORT long SIMPLELPR_PlateCandidateTrackerResult_numNewTracks_get(void) { return not_implemented(__func__); }
EXPORT long SIMPLELPR_PlateCandidateTracker_flush(void) { return not_implemented(__func__); }
EXPORT long SIMPLELPR_PlateCandidateTracker_processFrameCandidates(void) { return not_implemented(__func__); }
EXPORT long SIMPLELPR_PlateCandidateTracker_processFrameCandidatesWithBuffer(void) { return not_implemented(__func__); }
EXPORT long SIMPLELPR_PlateCandidateTracker_processFrameCandidatesWithFrame(void) { return not_implemented(__func__); }
EXPORT long SIMPLELPR_ProcessorPoolResult_candidates_get(void) { return not_implemented(__func__); }
EXPORT long SIMPLELPR_ProcessorPoolResult_errorInfo_get(void) { return not_implemented(__func__); }
EXPORT long SIMPLELPR_ProcessorPoolResult_requestId_get(void) { return not_implemented(__func__); }
EXPORT long SIMPLELPR_ProcessorPoolResult_streamId_get(void) { return not_implemented(__func__); }
EXPORT long SIMPLELPR_ProcessorPoolResult_timestamp_get(void) { return not_implemented(__func__); }
EXPORT long SIMPLELPR_ProcessorPool_contrastSensitivityFactor_get(void) { return not_implemented(__func__); }
EXPORT long SIMPLELPR_ProcessorPool_contrastSensitivityFactor_set(void) { return not_implemented(__func__); }
EXPORT long SIMPLELPR_ProcessorPool_countryCode_get(void) { return not_implemented(__func__); }
EXPORT long SIMPLELPR_ProcessorPool_countryFromIdWeight_get(void) { return not_implemented(__func__); }
EXPORT long SIMPLELPR_ProcessorPool_countryFromIdWeight_set(void) { return not_implemented(__func__); }
EXPORT long SIMPLELPR_ProcessorPool_countryFromStringWeight_get(void) { return not_implemented(__func__); }
EXPORT long SIMPLELPR_ProcessorPool_countryFromStringWeight_set(void) { return not_implemented(__func__); }
EXPORT long SIMPLELPR_ProcessorPool_cropToPlateRegionEnabled_get(void) { return not_implemented(__func__); }
EXPORT long SIMPLELPR_ProcessorPool_cropToPlateRegionEnabled_set(void) { return not_implemented(__func__); }
EXPORT long SIMPLELPR_ProcessorPool_launchAnalyzeBuffer(void) { return not_implemented(__func__); }
EXPORT long SIMPLELPR_ProcessorPool_launchAnalyzeBuffer_C3(void) { return not_implemented(__func__); }
EXPORT long SIMPLELPR_ProcessorPool_launchAnalyzeBuffer_C4(void) { return not_implemented(__func__); }
EXPORT long SIMPLELPR_ProcessorPool_launchAnalyzeEncImage(void) { return not_implemented(__func__); }
EXPORT long SIMPLELPR_ProcessorPool_launchAnalyzeFile(void) { return not_implemented(__func__); }
EXPORT long SIMPLELPR_ProcessorPool_launchAnalyzeVideoFrame(void) { return not_implemented(__func__); }
EXPORT long SIMPLELPR_ProcessorPool_numSupportedCountries_get(void) { return not_implemented(__func__); }
EXPORT long SIMPLELPR_ProcessorPool_ongoingRequestCount_get(void) { return not_implemented(__func__); }
EXPORT long SIMPLELPR_ProcessorPool_plateRegionDetectionEnabled_get(void) { return not_implemented(__func__); }
EXPORT long SIMPLELPR_ProcessorPool_plateRegionDetectionEnabled_set(void) { return not_implemented(__func__); }
EXPORT long SIMPLELPR_ProcessorPool_pollNextResult(void) { return not_implemented(__func__); }
EXPORT long SIMPLELPR_ProcessorPool_realizeCountryWeights(void) { return not_implemented(__func__); }
EXPORT long SIMPLELPR_TrackedPlateCandidate_firstDetectionFrameId_get(void) { return not_implemented(__func__); }
EXPORT long SIMPLELPR_TrackedPlateCandidate_firstDetectionTimestamp_get(void) { return not_implemented(__func__); }
EXPORT long SIMPLELPR_TrackedPlateCandidate_newestDetectionFrameId_get(void) { return not_implemented(__func__); }
EXPORT long SIMPLELPR_TrackedPlateCandidate_newestDetectionTimestamp_get(void) { return not_implemented(__func__); }
EXPORT long SIMPLELPR_TrackedPlateCandidate_representativeCandidate_get(void) { return not_implemented(__func__); }
EXPORT long SIMPLELPR_TrackedPlateCandidate_representativeFrameId_get(void) { return not_implemented(__func__); }
EXPORT long SIMPLELPR_TrackedPlateCandidate_representativeThumbnail_get(void) { return not_implemented(__func__); }
EXPORT long SIMPLELPR_TrackedPlateCandidate_representativeTimestamp_get(void) { return not_implemented(__func__); }
EXPORT long SIMPLELPR_createPlateCandidateTracker(void) { return not_implemented(__func__); }
EXPORT long SIMPLELPR_createProcessorPool(void) { return not_implemented(__func__); }
