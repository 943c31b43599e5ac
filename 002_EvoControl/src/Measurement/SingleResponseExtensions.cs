/*
 * Converts a list of SingleResponse replies to and from a compact string of space-separated "a,b"
 * pairs, one pair per reply. What each number means depends on the MeasurementKey. A string
 * round-trips only when both directions use the same key, so the branches in SerializeToString and
 * the switch in DeserializeToSingleResponseList have to stay in step.
 */
using Olfactometer.Data;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace EvoControl.Measurement {
    public static class SingleResponseExtensions {

        /// <summary>
        /// Serializes a single response set of a measurement to string for database storage
        /// </summary>
        /// <param name="replyList">The replies to serialize</param>
        /// <returns>The serialized presentation order list</returns>
        public static string SerializeToString(this IEnumerable<SingleResponse> replyList, MeasurementKey scriptKey) {
            // Each reply appends "a,b " with a trailing space, and the final Trim removes it. An
            // empty reply list gives an empty string.
            string replyListString = "";

            // In the rating and forced-choice branches, a missing answer breaks out of the loop.
            // Replies after the first unanswered one are therefore not written either.
            foreach (var reply in replyList) {
                // For ratings, just save the rating
                //
                if (scriptKey == MeasurementKey.HedonicRating || scriptKey == MeasurementKey.IntensityRating) {
                    // Skip missed ratings
                    //
                    if (reply.IntHedonicReply == null) break;

                    // fake the unused second value as "-1"
                    //
                    replyListString += string.Format("{0},{1} ", reply.IntHedonicReply, -1);
                } 
                // For hard forced choice, just save the answer
                //
                else if (scriptKey == MeasurementKey.TwoOutOfThree || scriptKey == MeasurementKey.TriangleTask || scriptKey == MeasurementKey.TriangleTaskImpedanceTest || scriptKey == MeasurementKey.FFTTest) {
                    // Skip missed ratings
                    //
                    if (reply.ReplyCodeSample == ReplyCode.None) break;

                    // For example, ForcedChoiceCode 2 with hedonic reply 5 writes "2,5".
                    replyListString += string.Format("{0},{1} ", reply.ForcedChoiceCode, reply.IntHedonicReply != null ? reply.IntHedonicReply : -1);   // an unanswered hedonic rating comes out as -1
                } 
                // For presentation order, use an elaborate encoding scheme
                //
                else if (scriptKey == MeasurementKey.PresentationOrder) {
                    int codeSample = -1;
                    int codeBlank = -1;

                    // SampleHit maps to 1, BlankHit to 2, and anything else to 0. The deserializer
                    // maps these same numbers back.
                    if (reply.ReplyCodeSample == ReplyCode.SampleHit)
                        codeSample = 1;
                    else if (reply.ReplyCodeSample == ReplyCode.BlankHit)
                        codeSample = 2;
                    else
                        codeSample = 0;

                    // The blank side records only whether it was BlankHit. For example, SampleHit
                    // with an unanswered blank writes "1,0".
                    codeBlank = reply.ReplyCodeBlank == ReplyCode.BlankHit ? 1 : 0;

                    replyListString += string.Format("{0},{1} ", codeSample, codeBlank);
                } 
                else
                    throw new NotImplementedException("unsupported method requested in serialize");
            }
            return replyListString.Trim();
        }

        /// <summary>
        /// Deserialize a measurement reply for statistics display
        /// </summary>
        public static List<SingleResponse> DeserializeToSingleResponseList(this string serialized, MeasurementKey scriptKey) {
            // Any malformed pair lands in the catch below, which discards replies already parsed
            // and returns an empty list.
            try {
                List<SingleResponse> UnderlyingReplies = new List<SingleResponse>();

                // Splitting on single spaces yields empty pieces where spaces repeat, and the
                // Where drops them.
                var Replies = serialized.Split(' ')
                    .Where(x => x.Trim().Length > 0)
                    .Select(x => x.Trim())
                    .ToList();

                foreach (var reply in Replies) {
                    // Each pair must hold two integers. A missing second value or a non-number
                    // throws, and the catch handles it.
                    var values = reply.Split(',');
                    var codeSample = Convert.ToInt32(values[0]);
                    var codeBlank = Convert.ToInt32(values[1]);

                    // Reconstruct the reply structure
                    //
                    var singleReply = new SingleResponse(scriptKey);

                    // Keys not listed here leave the reply carrying only its key, whereas the
                    // serializer throws for them.
                    switch (scriptKey) {
                        case MeasurementKey.HedonicRating:
                        case MeasurementKey.IntensityRating:
                            singleReply.IntHedonicReply = codeSample;
                            break;
                        case MeasurementKey.TwoOutOfThree:
                        case MeasurementKey.TriangleTask:
                        case MeasurementKey.TriangleTaskImpedanceTest:
                        case MeasurementKey.FFTTest:
                            singleReply.ForcedChoiceCode = codeSample;
                            // A value of -1 means no hedonic answer, so IntHedonicReply is left
                            // unset.
                            if (codeBlank >= 0)
                                singleReply.IntHedonicReply = codeBlank;
                            break;
                        case MeasurementKey.PresentationOrder:
                            if (codeSample == 1) singleReply.ReplyCodeSample = ReplyCode.SampleHit;
                            else if (codeSample == 2) singleReply.ReplyCodeSample = ReplyCode.BlankHit;
                            else singleReply.ReplyCodeSample = ReplyCode.None;

                            // Any nonzero blank code becomes BlankHit, which matches the 0 or 1
                            // that the serializer writes.
                            singleReply.ReplyCodeBlank = codeBlank == 0 ? ReplyCode.None : ReplyCode.BlankHit;
                            break;
                    }

                    UnderlyingReplies.Add(singleReply);

                }
                return UnderlyingReplies;
            } catch (Exception ex) {
                UserInterfaceHost.Log.TraceEvent(TraceEventType.Error, 0, "Deserialize reply string: {0}", ex.Message);
                return new List<SingleResponse>();
            }
        }

    }
}
