/*
 * Holds four keyframed inspect sequences, one per weapon ID from 243 to 246, and turns a progress
 * value into a motion frame. Each track is a list of keys over progress 0..1. Sample interpolates
 * a track with cubic Hermite segments whose tangents come from Tangent and Slope, and Evaluate
 * samples each track of one sequence into a NewJaltanixMotion.Frame.
 */
using System;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Content.Weapons;

internal static class NewJaltanixInspect
{
    /// <summary>
    /// One inspect motion: Seconds is its duration, and every track is keyed on normalized
    /// progress, so changing Seconds needs no retiming of keys.
    /// </summary>
    internal sealed class Sequence
    {
        internal float Seconds;
        /// <summary>
        /// Evaluate reads all three axes of Turn, Shift and Magazine, only x and y of Action (bolt
        /// travel and lift), and only x of Cover, Rotary and Feed.
        /// </summary>
        internal NewJaltanixMotion.Key[] Turn, Shift, Action, Magazine, Cover, Rotary, Feed;
        internal NewJaltanixMotion.HandKey[] Hand;
    }
    /// <summary>
    /// A two-key zero track for parts that stay still in a sequence; it is shared, so editing it
    /// changes every sequence that uses it.
    /// </summary>
    static readonly NewJaltanixMotion.Key[] Still = { K(0,0,0,0), K(1,0,0,0) };
    /// <summary>
    /// Indexed by weapon ID minus 243. Every track starts with a zero key at 0 and ends with a key
    /// at 1, and all of them end at zero except the fourth sequence's Rotary track, which holds at
    /// 720.
    /// </summary>
    internal static readonly Sequence[] Sequences = {
        new Sequence{
            // This is the sequence for ID 243. Its Hand keys reach the magazine base before the
            // Magazine nudge at .43 and reach the bolt before the Action pull near .555, so
            // retiming one track without the other moves the hand off the part.
            Seconds = 3.15f,
            Turn = new[]{K(0,0,0,0),K(.06f,4,-3,3),K(.20f,-5,38,-27),K(.32f,-4,40,-28),K(.44f,-2,34,-36),K(.55f,-3,33,-27),K(.63f,-2,30,-20),K(.77f,9,-29,17),K(.84f,9,-29,17),K(.95f,-1,2,-2),K(1,0,0,0)},
            Shift = new[]{K(0,0,0,0),K(.06f,0,-.025f,.015f),K(.20f,-.095f,.09f,.17f),K(.44f,-.105f,.115f,.19f),K(.63f,-.09f,.10f,.17f),K(.77f,-.025f,.055f,.13f),K(.84f,-.025f,.055f,.13f),K(.95f,.002f,-.003f,-.004f),K(1,0,0,0)},
            Action = new[]{K(0,0,0,0),K(.51f,0,0,0),K(.555f,.01f,0,0),K(.585f,.010f,0,0),K(.62f,0,0,0),K(1,0,0,0)},
            Magazine = new[]{K(0,0,0,0),K(.405f,0,0,0),K(.43f,0,.004f,0),K(.46f,0,0,0),K(1,0,0,0)},
            Cover = Still, Rotary = Still, Feed = Still,
            Hand = new[]{H(0,NewJaltanixMotion.Contact.Hold,0,0,0,0,0,0),H(.12f,NewJaltanixMotion.Contact.Receiver,.7f,.01f,.015f,-.035f,0,-12),H(.22f,NewJaltanixMotion.Contact.Receiver,.45f,.01f,.012f,.005f,0,-10),H(.30f,NewJaltanixMotion.Contact.Receiver,.30f,.005f,.008f,.065f,0,0),H(.365f,NewJaltanixMotion.Contact.MagazineBase,.8f,0,-.035f,0,0,0),H(.425f,NewJaltanixMotion.Contact.MagazineBase,.35f,0,0,0,0,0),H(.47f,NewJaltanixMotion.Contact.Bolt,.4f,.025f,.01f,0,0,0),H(.53f,NewJaltanixMotion.Contact.Bolt,.1f,0,0,0,0,0),H(.59f,NewJaltanixMotion.Contact.Bolt,.1f,0,0,0,0,0),H(.66f,NewJaltanixMotion.Contact.Hold,.3f,0,0,0,0,0),H(.84f,NewJaltanixMotion.Contact.Hold,0,0,0,0,0,0),H(1,NewJaltanixMotion.Contact.Hold,0,0,0,0,0,0)}
        },
        new Sequence{
            Seconds = 4.05f,
            Turn = new[]{K(0,0,0,0),K(.09f,12,-4,-4),K(.26f,9,-48,-31),K(.40f,8,-50,-33),K(.53f,7,-46,-29),K(.65f,5,-39,-22),K(.73f,3,-31,-16),K(.83f,-5,-15,-9),K(.90f,4,3,3),K(.96f,-1,-1,-1),K(1,0,0,0)},
            Shift = new[]{K(0,0,0,0),K(.09f,.01f,-.045f,.035f),K(.26f,-.065f,.14f,.20f),K(.40f,-.065f,.14f,.20f),K(.53f,-.055f,.13f,.19f),K(.73f,-.04f,.09f,.16f),K(.83f,-.018f,.095f,.075f),K(.90f,0,-.012f,.005f),K(.96f,0,.003f,0),K(1,0,0,0)},
            Action = new[]{K(0,0,0,0),K(.65f,0,0,0),K(.68f,.012f,0,0),K(.71f,0,0,0),K(1,0,0,0)},
            Magazine = Still,
            Cover = new[]{K(0,0,0,0),K(.46f,0,0,0),K(.495f,8,0,0),K(.53f,8,0,0),K(.57f,0,0,0),K(.59f,1.6f,0,0),K(.62f,0,0,0),K(1,0,0,0)},
            Rotary = Still,
            Feed = new[]{K(0,0,0,0),K(.29f,0,0,0),K(.34f,1,0,0),K(.38f,-.55f,0,0),K(.42f,.25f,0,0),K(.47f,0,0,0),K(1,0,0,0)},
            Hand = new[]{H(0,NewJaltanixMotion.Contact.Hold,0,0,0,0,0,0),H(.18f,NewJaltanixMotion.Contact.Feed,.7f,-.035f,.035f,0,0,0),H(.29f,NewJaltanixMotion.Contact.Feed,.4f,-.012f,.012f,0,0,0),H(.35f,NewJaltanixMotion.Contact.Feed,.1f,-.008f,0,0,0,0),H(.405f,NewJaltanixMotion.Contact.Feed,.6f,0,.02f,0,0,0),H(.465f,NewJaltanixMotion.Contact.Cover,.5f,0,.015f,0,0,0),H(.505f,NewJaltanixMotion.Contact.Cover,.2f,0,0,0,0,0),H(.57f,NewJaltanixMotion.Contact.Cover,.4f,0,0,0,0,0),H(.63f,NewJaltanixMotion.Contact.Bolt,.4f,.025f,0,0,0,0),H(.68f,NewJaltanixMotion.Contact.Bolt,.1f,0,0,0,0,0),H(.725f,NewJaltanixMotion.Contact.Receiver,.6f,0,.025f,0,0,0),H(.77f,NewJaltanixMotion.Contact.Receiver,.2f,0,0,0,0,0),H(.82f,NewJaltanixMotion.Contact.Hold,.3f,0,0,0,0,0),H(.90f,NewJaltanixMotion.Contact.Hold,0,0,0,0,0,0),H(1,NewJaltanixMotion.Contact.Hold,0,0,0,0,0,0)}
        },
        new Sequence{
            Seconds = 4.75f,
            Turn = new[]{K(0,0,0,0),K(.105f,15,5,-4),K(.28f,8,39,-33),K(.40f,7,41,-35),K(.53f,5,36,-25),K(.61f,5,36,-25),K(.76f,16,-43,14),K(.85f,16,-43,14),K(.94f,3,-9,4),K(.975f,-.6f,1,-.6f),K(1,0,0,0)},
            Shift = new[]{K(0,0,0,0),K(.105f,.010f,-.025f,.055f),K(.28f,-.11f,.13f,.25f),K(.40f,-.11f,.13f,.25f),K(.61f,-.10f,.115f,.23f),K(.76f,-.015f,.085f,.32f),K(.85f,-.015f,.085f,.32f),K(.94f,-.008f,.025f,.07f),K(.975f,0,-.002f,-.003f),K(1,0,0,0)},
            Action = new[]{K(0,0,0,0),K(.46f,0,0,0),K(.51f,.006f,12,0),K(.55f,.006f,12,0),K(.6f,0,0,0),K(1,0,0,0)},
            Magazine = new[]{K(0,0,0,0),K(.32f,0,0,0),K(.355f,0,-.004f,0),K(.39f,0,0,0),K(1,0,0,0)},
            Cover = Still, Rotary = Still, Feed = Still,
            Hand = new[]{H(0,NewJaltanixMotion.Contact.Hold,0,0,0,0,0,0),H(.19f,NewJaltanixMotion.Contact.Magazine,.65f,.035f,-.025f,0,0,0),H(.29f,NewJaltanixMotion.Contact.Magazine,.15f,0,0,0,0,0),H(.36f,NewJaltanixMotion.Contact.Magazine,.1f,0,0,0,0,0),H(.415f,NewJaltanixMotion.Contact.Magazine,.6f,.02f,0,0,0,0),H(.465f,NewJaltanixMotion.Contact.Bolt,.4f,.025f,0,0,7,0),H(.52f,NewJaltanixMotion.Contact.Bolt,.1f,0,0,0,12,0),H(.575f,NewJaltanixMotion.Contact.Bolt,.1f,0,0,0,5,0),H(.625f,NewJaltanixMotion.Contact.Hold,.4f,0,0,0,0,0),H(.73f,NewJaltanixMotion.Contact.Hold,0,0,0,0,0,0),H(1,NewJaltanixMotion.Contact.Hold,0,0,0,0,0,0)}
        },
        new Sequence{
            Seconds = 4.65f,
            Turn = new[]{K(0,0,0,0),K(.085f,10,-4,-3),K(.23f,5,-36,27),K(.34f,4,-39,29),K(.49f,3,-37,27),K(.58f,8,26,-35),K(.73f,8,29,-38),K(.82f,6,23,-30),K(.91f,-4,7,-7),K(.96f,2,-2,2),K(1,0,0,0)},
            Shift = new[]{K(0,0,0,0),K(.085f,.01f,-.04f,.04f),K(.23f,-.065f,.08f,.24f),K(.49f,-.065f,.08f,.24f),K(.58f,-.12f,.15f,.26f),K(.73f,-.12f,.15f,.26f),K(.82f,-.09f,.12f,.22f),K(.91f,-.02f,.065f,.075f),K(.96f,0,-.008f,.005f),K(1,0,0,0)},
            Action = Still,
            Magazine = new[]{K(0,0,0,0),K(.67f,0,0,0),K(.70f,0,.004f,0),K(.735f,0,0,0),K(1,0,0,0)},
            Cover = Still,
            Rotary = new[]{K(0,0,0,0),K(.275f,0,0,0),K(.315f,25,0,0),K(.38f,270,0,0),K(.445f,605,0,0),K(.50f,720,0,0),K(1,720,0,0)},
            Feed = new[]{K(0,0,0,0),K(.58f,0,0,0),K(.625f,1,0,0),K(.66f,-.45f,0,0),K(.70f,.22f,0,0),K(.75f,0,0,0),K(1,0,0,0)},
            Hand = new[]{H(0,NewJaltanixMotion.Contact.Hold,0,0,0,0,0,0),H(.17f,NewJaltanixMotion.Contact.Motor,.7f,.035f,.025f,0,0,0),H(.25f,NewJaltanixMotion.Contact.Motor,.45f,.015f,.015f,0,0,0),H(.28f,NewJaltanixMotion.Contact.Motor,.1f,0,0,0,0,0),H(.34f,NewJaltanixMotion.Contact.Motor,.55f,.025f,.02f,0,0,0),H(.48f,NewJaltanixMotion.Contact.Motor,.55f,.025f,.02f,0,0,0),H(.575f,NewJaltanixMotion.Contact.Feed,.65f,-.025f,.030f,0,0,0),H(.63f,NewJaltanixMotion.Contact.Feed,.15f,0,0,0,0,0),H(.675f,NewJaltanixMotion.Contact.MagazineBase,.6f,0,-.03f,0,0,0),H(.705f,NewJaltanixMotion.Contact.MagazineBase,.2f,0,0,0,0,0),H(.755f,NewJaltanixMotion.Contact.Hold,.4f,0,0,0,0,0),H(.87f,NewJaltanixMotion.Contact.Hold,0,0,0,0,0,0),H(1,NewJaltanixMotion.Contact.Hold,0,0,0,0,0,0)}
        }
    };
    /// <summary>
    /// Key helper with y and z defaulting to zero, so single-axis tracks list only time and x.
    /// </summary>
    static NewJaltanixMotion.Key K(float t, float x = 0, float y = 0, float z = 0) { return new NewJaltanixMotion.Key(t,x,y,z); }
    static NewJaltanixMotion.HandKey H(float t, NewJaltanixMotion.Contact at, float open = 0, float x = 0, float y = 0, float z = 0, float roll = 0, float pitch = 0) { return new NewJaltanixMotion.HandKey(t,at,open,x,y,z,roll,pitch); }
    /// <summary>
    /// Gives the tangent in value per unit of progress. It is zero at both end keys, so motion
    /// eases in and out; elsewhere it is Slope, per axis, of the secants to each neighbor.
    /// </summary>
    static Vector3 Tangent(NewJaltanixMotion.Key[] k, int i)
    {
        if (i == 0 || i == k.Length - 1) return Vector3.zero;
        // Key times must strictly increase, since an equal neighbor time would divide by zero.
        Vector3 a = (k[i].V - k[i-1].V) / (k[i].T - k[i-1].T), b = (k[i+1].V - k[i].V) / (k[i+1].T - k[i].T);
        return new Vector3(Slope(a.x,b.x), Slope(a.y,b.y), Slope(a.z,b.z));
    }
    /// <summary>
    /// Returns the harmonic mean of two slopes when they share a sign and zero otherwise, which
    /// flattens the curve at peaks so it does not overshoot a key; e.g. slopes 2 and 6 give 3,
    /// while 4 and -1 give 0.
    /// </summary>
    static float Slope(float a, float b) { return a * b <= 0 ? 0 : 2 * a * b / (a + b); }
    internal static Vector3 Sample(NewJaltanixMotion.Key[] k, float t)
    {
        // Progress before the first key holds the first value, and progress past the last key
        // holds the last value.
        if (t <= k[0].T) return k[0].V;
        for (int i = 1; i < k.Length; i++) if (t <= k[i].T) {
            // u runs from 0 to 1 within the segment, and the tangents are scaled by span because
            // they are per unit of progress. E.g. in the first sequence's Action track at p =
            // .5325, u = .5 between .51 (value 0) and .555 (value .01). Both tangents are zero
            // because each key is flat on one side, so the result is the plain average .005.
            float span = k[i].T - k[i-1].T, u = (t - k[i-1].T) / span, u2 = u*u, u3 = u2*u;
            return (2*u3-3*u2+1)*k[i-1].V + (u3-2*u2+u)*span*Tangent(k,i-1) + (-2*u3+3*u2)*k[i].V + (u3-u2)*span*Tangent(k,i);
        }
        return k[k.Length-1].V;
    }
    internal static NewJaltanixMotion.Frame Evaluate(int id, float p)
    {
        // id must be 243 to 246 or the index is out of range; Action is sampled once and split
        // into bolt travel (x) and bolt lift (y).
        Sequence s = Sequences[id - 243]; Vector3 act = Sample(s.Action,p);
        return new NewJaltanixMotion.Frame { Turn=Sample(s.Turn,p), Shift=Sample(s.Shift,p), Mag=Sample(s.Magazine,p), Bolt=act.x, BoltLift=act.y, Cover=Sample(s.Cover,p).x, Rotor=Sample(s.Rotary,p).x, FeedJostle=Sample(s.Feed,p).x };
    }
}
