/*
 * Turns an integer fvs code into a review status: -13, -12 and -1 give Processing, -11 gives
 * Reviewing, listed positives give Violation, and any other value gives null.
 */
namespace Zalbelor.Net.Sharing;

public static class ShareFileReview { public static ShareFileReviewStatus? FromFvs(int fvs) => fvs is -13 or -12 or -1 ? ShareFileReviewStatus.Processing : fvs is -11 ? ShareFileReviewStatus.Reviewing : fvs is 2 or 3 or 4 or 5 or 6 or 9 or 10 or 11 ? ShareFileReviewStatus.Violation : null; }
