/*
 * Evaluates each string member's translation at a given time for a shared-transform track. When
 * members follow the string with a time delay, each one is simply the leader's keyframes evaluated
 * earlier. Otherwise a Path is sampled from the leader keyframes and member centers and cached per
 * track under a text signature of every input it reads, and it is rebuilt whenever that signature
 * changes. Path stores the leader's sampled positions and arc length and, unless members follow
 * the string, a chased path for each member; At then interpolates those tables.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGATopLevelObjects.Animation
{
    /// <summary>Computes how each member of a string follows the leader through Ordered Object Transforms evaluation.</summary>
    public static class StringObjectMovement
    {
        sealed class Cache
        {
            internal string? Signature;
            internal Path? Path;
        }
        /// <summary>
        /// Weak keys let a track's cached path be released when the track itself is collected.
        /// </summary>
        static readonly ConditionalWeakTable<IwAnimationTrack,Cache> paths=new();

        public static IReadOnlyList<IwVector3d> Evaluate(IwAnimationTrack track,IReadOnlyList<IwVector3d> centers,double time)
        {
            // Requires one center per object id; an empty string of members returns an empty list.
            if(!double.IsFinite(time)||track.TransformMode!=IwObjectTransformMode.Shared||centers.Count!=track.ObjectIds.Count)
                throw new InvalidDataException("Invalid String Object Movement evaluation.");
            if(centers.Count==0)return [];
            time=track.MapRepeatTime(time);
            var settings=track.ObjectTransformSettings;
            var keys=track.ObjectTransformKeys;
            if(settings.StringFollowing==IwStringFollowMode.FollowString&&settings.StringSpacing==IwStringSpacingMode.TimeDelay)
                return Enumerable.Range(0,centers.Count).Select(i=>ObjectTransformAnimation.Evaluate(keys,time-i*settings.StringDelay,true).Translation.ToVector()).ToArray();
            var signature=new StringBuilder();
            // The signature must include everything Path reads. Round-trip invariant formatting
            // makes any numeric change, however small, produce a different text and so forces a
            // rebuild.
            signature.Append(settings.StringSpacing).Append(settings.StringFollowing).Append(track.MirrorPlayback);
            void AppendNumber(double value)=>signature.Append(value.ToString("R",CultureInfo.InvariantCulture)).Append(';');
            void AppendVector(IwCameraVector value){AppendNumber(value.X);AppendNumber(value.Y);AppendNumber(value.Z);}
            AppendNumber(settings.StringDelay);AppendNumber(settings.StringDistance);
            AppendNumber(track.MirrorOffset);AppendNumber(track.MirrorDuration);AppendNumber(track.Start);AppendNumber(track.End);
            foreach(var center in centers)AppendVector(new(center.x,center.y,center.z));
            foreach(var key in keys)
            {
                AppendNumber(key.Time);AppendVector(key.Pose.Translation);AppendNumber(key.EaseIn);AppendNumber(key.EaseOut);signature.Append(key.PathToNext).Append(';');
                foreach(var handle in key.GetChildren().OfType<IwAnimationPathHandles>())
                {
                    signature.Append(handle.Point).Append(handle.HasIncoming).Append(handle.HasOutgoing);AppendVector(handle.Incoming);AppendVector(handle.Outgoing);
                }
            }
            var record=paths.GetValue(track,_=>new());
            var text=signature.ToString();
            Path path;
            // The per-track lock keeps Signature and Path paired when several threads evaluate the
            // same track; on a mismatch the path is rebuilt inside the lock.
            lock(record)
            {
                if(record.Signature!=text){path=new Path(track,centers);record.Path=path;record.Signature=text;}
                else path=record.Path!;
            }
            return path.At(time);
        }

        sealed class Path
        {
            readonly double[] times;readonly double[] leaderDistance;readonly IwVector3d[] initial;readonly IwVector3d[]?[] positions;
            readonly IwStringSpacingMode spacing;readonly IwStringFollowMode following;readonly double delay,distance;

            internal Path(IwAnimationTrack track,IReadOnlyList<IwVector3d> centers)
            {
                initial=centers.ToArray();var settings=track.ObjectTransformSettings;spacing=settings.StringSpacing;following=settings.StringFollowing;delay=settings.StringDelay;distance=settings.StringDistance;
                // At least two leader keys are required.
                var keys=track.ObjectTransformKeys;if(keys.Count<2)throw new InvalidDataException("String movement needs at least two leader keyframes.");
                // Breakpoints are the key times and the track end. With mirror playback they also
                // include the mirror start and each key time mirrored and scaled by
                // MirrorDuration/Duration.
                var raw=keys.Select(k=>k.Time).Append(track.End).ToList();
                if(track.MirrorPlayback){raw.Add(track.MirrorStart);raw.AddRange(keys.Select(k=>track.MirrorStart+(track.End-k.Time)*track.MirrorDuration/track.Duration));}
                raw=raw.Distinct().Order().ToList();
                // The number of samples per segment keeps members × segments × samples near one
                // million, within 4 to 128. For example, 10 members over 5 segments gives 20000,
                // which is clamped to 128; 5000 members over 9 segments gives 22.
                int samples=Math.Clamp(1_000_000/Math.Max(1,initial.Length*(raw.Count-1)),4,128);
                var sampled=new List<double>{raw[0]};
                // Each segment adds evenly spaced points that end at its right breakpoint, so
                // times stays sorted and holds 1 + segments × samples values.
                for(int segment=1;segment<raw.Count;segment++)for(int i=1;i<=samples;i++)sampled.Add(raw[segment-1]+(raw[segment]-raw[segment-1])*i/samples);
                times=sampled.ToArray();
                // The leader row holds absolute positions, its center plus the keyframe
                // translation; leaderDistance holds its cumulative arc length.
                positions=new IwVector3d[initial.Length][];positions[0]=times.Select(t=>initial[0]+ObjectTransformAnimation.Evaluate(keys,t,true).Translation.ToVector()).ToArray();
                leaderDistance=Distances(positions[0]);
                // Members that follow the string reuse the leader row, so their own rows stay
                // null.
                if(following==IwStringFollowMode.FollowString)return;
                for(int owner=1;owner<initial.Length;owner++)
                {   // Each member follows the path of the member before it.
                    var leaderPositions=positions[owner-1]!;
                    var result=positions[owner]=new IwVector3d[times.Length];result[0]=initial[owner];
                    if(spacing==IwStringSpacingMode.TimeDelay)
                    {
                        // The starting offset to the preceding member shrinks as that member travels along its path.
                        var cumulative=Distances(leaderPositions);var trailVector=initial[owner]-leaderPositions[0];var trailLength=trailVector.Length();
                        for(int i=1;i<times.Length;i++)
                        {
                            // The initial offset fades linearly with the distance the preceding
                            // member has travelled. With a 2-unit offset and 0.5 travelled, 0.75
                            // of it remains; after 2 units the member sits exactly on the
                            // preceding member's samples.
                            var backwardShrink=trailLength<=1e-12?0:Math.Max(0,1-cumulative[i]/trailLength);
                            result[i]=leaderPositions[i]+trailVector*backwardShrink;
                        }
                    }
                    else
                    {
                        for(int sample=1;sample<times.Length;sample++)
                        {   // Fixed spacing: pull the member towards the preceding member's path in sub-steps
                            // until it is no farther away than the String Distance.
                            var leaderNow=leaderPositions[sample];var leaderBefore=leaderPositions[sample-1];
                            var leaderMove=leaderNow-leaderBefore;var leaderStep=leaderMove.Length();
                            // Caps the total movement within one sample at twice the actual
                            // leader's step for that sample, split evenly among the sub-steps.
                            var leaderSelectedStep=2*(positions[0]![sample]-positions[0]![sample-1]).Length();
                            // Sub-steps cut the preceding member's move into pieces no longer than
                            // distance/8, limited to 1–256. A step of 1 with a distance of 2 gives
                            // 4 sub-steps; a distance near zero uses one.
                            int innerSteps=distance>1e-9?(int)Math.Clamp(Math.Ceiling(leaderStep/(distance/8)),1,256):1;
                            var tip=result[sample-1];
                            for(int inner=1;inner<=innerSteps;inner++)
                            {
                                var targetTip=leaderBefore+leaderMove*((double)inner/innerSteps);
                                var vector=targetTip-tip;var length=vector.Length();
                                // The member closes only the gap beyond the String Distance, and
                                // it stays put while the preceding member stands still in this
                                // sample.
                                if(length>distance&&length>1e-12&&leaderStep>0)
                                    tip+=vector*(Math.Min(length-distance,leaderSelectedStep/innerSteps)/length);
                            }
                            result[sample]=tip;
                        }
                    }
                }
            }
            internal IReadOnlyList<IwVector3d> At(double time)
            {
                // This is the leader's arc length at the requested time, which places
                // follow-string members by distance.
                var values=new IwVector3d[initial.Length];var leaderCumulative=ScalarAt(times,leaderDistance,time);
                for(int i=0;i<initial.Length;i++)
                    if(following==IwStringFollowMode.FollowString)
                    {
                        // With time delay, the leader path is read at time − delay × i. With fixed
                        // spacing, the lookup finds where the leader's arc length was distance × i
                        // shorter, floored at 0, so members not yet reached stay at the start.
                        // Subtracting the leader's center turns the position into a translation.
                        var translation=spacing==IwStringSpacingMode.TimeDelay?PointAt(times,positions[0]!,time-delay*i):PointAt(leaderDistance,positions[0]!,Math.Max(0,leaderCumulative-distance*i));
                        values[i]=translation-initial[0];
                    }
                    else
                        values[i]=PointAt(times,positions[i]!,time-(spacing==IwStringSpacingMode.TimeDelay?delay*i:0))-initial[i];
                return values;
            }
            static double[] Distances(IwVector3d[] values)
            {
                var distances=new double[values.Length];
                // Computes a running sum of segment lengths, starting at 0.
                for(int i=1;i<distances.Length;i++)distances[i]=distances[i-1]+(values[i]-values[i-1]).Length();
                return distances;
            }
            static (int Segment,double Fraction) Find(double[] values,double at)
            {
                // Values outside the table clamp to the start of the first segment or the end of
                // the last.
                if(at<=values[0])return (0,0);if(at>=values[^1])return (values.Length-2,1);
                int lo=0,hi=values.Length-1;
                while(hi-lo>1){int mid=(lo+hi)/2;if(values[mid]<=at)lo=mid;else hi=mid;}
                // The binary search leaves values[lo] ≤ at < values[hi]. A zero-length interval,
                // as when arc length stalls, gives fraction 0. For [0,1,3] and 2 it returns
                // segment 1 with fraction 0.5.
                var length=values[hi]-values[lo];return (lo,length<=0?0:(at-values[lo])/length);
            }
            static IwVector3d PointAt(double[] values,IwVector3d[] points,double at)
            {var (i,f)=Find(values,at);return points[i]*(1-f)+points[i+1]*f;}
            static double ScalarAt(double[] values,double[] points,double at)
            {var (i,f)=Find(values,at);return points[i]*(1-f)+points[i+1]*f;}
        }
    }
}
