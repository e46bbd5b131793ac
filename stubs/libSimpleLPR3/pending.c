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
EXPORT long SIMPLELPR_TrackedPlateCandidate_firstDetectionFrameId_get(void) { return not_implemented(__func__); }
EXPORT long SIMPLELPR_TrackedPlateCandidate_firstDetectionTimestamp_get(void) { return not_implemented(__func__); }
EXPORT long SIMPLELPR_TrackedPlateCandidate_newestDetectionFrameId_get(void) { return not_implemented(__func__); }
EXPORT long SIMPLELPR_TrackedPlateCandidate_newestDetectionTimestamp_get(void) { return not_implemented(__func__); }
EXPORT long SIMPLELPR_TrackedPlateCandidate_representativeCandidate_get(void) { return not_implemented(__func__); }
EXPORT long SIMPLELPR_TrackedPlateCandidate_representativeFrameId_get(void) { return not_implemented(__func__); }
EXPORT long SIMPLELPR_TrackedPlateCandidate_representativeThumbnail_get(void) { return not_implemented(__func__); }
EXPORT long SIMPLELPR_TrackedPlateCandidate_representativeTimestamp_get(void) { return not_implemented(__func__); }
EXPORT long SIMPLELPR_createPlateCandidateTracker(void) { return not_implemented(__func__); }
