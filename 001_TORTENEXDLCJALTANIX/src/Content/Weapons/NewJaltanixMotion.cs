/*
 * Drives procedural viewmodel animation for weapon ids 243 to 246 from keyframe tables. Each id
 * maps to a Track in Reload whose channels hold time-stamped vectors on a normalized 0..1 reload
 * clock. Sample eases between neighbouring keys, and Hand returns the two hand keys around a time
 * plus a blend. Evaluate builds one Frame from three parts. First comes the sampled reload pose,
 * or an inspect pose from NewJaltanixInspect when no reload is running. It then adds a reload grip
 * offset, an equip settle and a shot recoil. The methods only read the shared static tables, so no
 * state carries between calls.
 */
namespace TORTENEX.DLC.JALTANIX.Content.Weapons;

internal static class NewJaltanixMotion
{
    internal struct Key
    {
        /// <summary>
        /// Keys in one array must ascend by T, because Sample and Hand stop at the first key whose
        /// T is at or past the query time.
        /// </summary>
        internal float T;
        internal UnityEngine.Vector3 V;
        internal Key(float t,float x=0f,float y=0f,float z=0f){T=t;V=new UnityEngine.Vector3(x,y,z);}
    }

    internal enum Contact { Hold, Magazine, MagazineBase, Release, Bolt, Cover, Feed, Motor, Receiver }

    internal struct HandKey
    {
        internal float T;
        internal float Open;
        internal Contact At;
        internal UnityEngine.Vector3 Offset;
        internal UnityEngine.Vector3 Turn;
        internal HandKey(float t,Contact at,float open=0f,float x=0f,float y=0f,float z=0f,float roll=0f,float pitch=0f)
        {
            // Turn stores pitch in x and roll in z and leaves y at zero, so the argument order
            // differs from the vector's component order.
            T=t;At=at;Open=open;Offset=new UnityEngine.Vector3(x,y,z);Turn=new UnityEngine.Vector3(pitch,0f,roll);
        }
    }

    internal sealed class Track
    {
        /// <summary>
        /// Evaluate reads Action.x as bolt travel and Action.y as bolt lift, and uses only the x
        /// component of Cover.
        /// </summary>
        internal Key[] Body, Shift, Mag, MagTurn, Action, Cover;
        internal HandKey[] Hand,Right;
        /// <summary>
        /// Half-open window [HideFrom, HideTo) in which HideMagazine is set; in each track it
        /// covers exactly the span where Mag holds still at its farthest offset.
        /// </summary>
        internal float HideFrom,HideTo;
    }

    internal struct Frame
    {
        internal UnityEngine.Vector3 Turn,Shift,Mag,MagTurn;
        internal float Bolt,BoltLift,Cover,Rotor,FeedJostle;
        internal bool HideMagazine;
    }

    /// <summary>
    /// Two zero keys for channels a track never moves; several tracks share this array.
    /// </summary>
    private static readonly Key[] Zero={K(0f),K(1f)};
    /// <summary>
    /// Hand sequence that stays at Hold for the whole clock.
    /// </summary>
    private static readonly HandKey[] Rest={H(0f,Contact.Hold),H(1f,Contact.Hold)};
    /// <summary>
    /// Indexed by id minus 243, so only ids 243 to 246 are valid; any other id throws
    /// IndexOutOfRangeException in Evaluate and Service.
    /// </summary>
    internal static readonly Track[] Reload=new Track[4]
    {
        new Track{
            Body=new[]{K(0f),K(.10f,-6f,8f,-43f),K(.29f,-4f,13f,-62f),K(.47f,-7f,9f,-58f),
                K(.63f,-4f,7f,-48f),K(.68f,-1f,7f,-44f),K(.74f,-4f,7f,-38f),K(.87f,-2f,2f,-14f),K(.96f,1f,-1f,2f),K(1f)},
            Shift=new[]{K(0f),K(.12f,-.015f,.012f,-.028f),K(.40f,-.024f,-.018f,-.040f),K(.64f,-.014f,.004f,-.020f),K(.69f,-.014f,.012f,-.015f),K(.88f,0f,0f,-.012f),K(1f)},
            Mag=new[]{K(0f),K(.17f),K(.24f,0f,-.1f,-.014f),K(.34f,-.1f,-.36f,-.13f),K(.46f,-.1f,-.36f,-.13f),K(.55f,-.024f,-.12f,-.024f),K(.62f,0f,-.035f,0f),K(.66f,0f,.006f,0f),K(.7f),K(1f)},
            MagTurn=new[]{K(0f),K(.18f),K(.34f,12f,-10f,-32f),K(.46f,12f,-10f,-32f),K(.59f,0f,0f,-3f),K(.66f),K(1f)},
            Action=new[]{K(0f),K(.78f),K(.815f,.032f),K(.845f),K(1f)},Cover=Zero,HideFrom=.34f,HideTo=.46f,
            Hand=new[]{H(0f,Contact.Hold),H(.09f,Contact.Release,.5f,0f,0f,0f,10f),H(.16f,Contact.Magazine),
            H(.34f,Contact.Magazine),H(.46f,Contact.Magazine),H(.65f,Contact.Magazine),H(.70f,Contact.MagazineBase,.6f,0f,-.045f),
            H(.735f,Contact.MagazineBase,.2f),H(.77f,Contact.Bolt,.25f,0f,0f,-.005f),
            H(.835f,Contact.Bolt),H(.91f,Contact.Hold,.2f),H(1f,Contact.Hold)},Right=Rest},
        new Track{
            Body=new[]{K(0f),K(.12f,-7f,-12f,-24f),K(.24f,-12f,-17f,-38f),K(.44f,-10f,-14f,-42f),
                K(.61f,-9f,-11f,-36f),K(.74f,-6f,-8f,-28f),K(.785f,-2f,-8f,-22f),K(.82f,-7f,-8f,-26f),
                K(.94f,-2f,-3f,-6f),K(1f)},
            Shift=new[]{K(0f),K(.14f,.025f,-.008f,-.050f),K(.40f,.032f,-.028f,-.065f),
                K(.62f,.022f,-.010f,-.040f),K(.79f,.016f,.008f,-.038f),K(.84f,.020f,-.005f,-.040f),K(1f)},
            Mag=new[]{K(0f),K(.25f),K(.31f,-.045f,-.07f),K(.40f,-.23f,-.37f,-.04f),K(.48f,-.23f,-.37f,-.04f),
                K(.56f,-.025f,-.065f),K(.595f,0f,.008f,0f),K(.62f),K(1f)},
            MagTurn=new[]{K(0f),K(.25f),K(.40f,-12f,15f,-18f),K(.48f,-12f,15f,-18f),K(.59f,0f,0f),K(1f)},
            Action=new[]{K(0f),K(.84f),K(.88f,.061f),K(.912f),K(1f)},
            Cover=new[]{K(0f),K(.13f),K(.23f,76f),K(.70f,76f),K(.785f),K(.805f,3f),K(.825f),K(1f)},
            HideFrom=.40f,HideTo=.48f,Hand=new[]{H(0f,Contact.Hold),H(.10f,Contact.Cover,.5f,0f,0f,-.025f),
            H(.22f,Contact.Cover,.25f,0f,0f,0f),H(.26f,Contact.Release,.5f,-.035f,0f,0f),H(.30f,Contact.Magazine),
            H(.40f,Contact.Magazine),H(.48f,Contact.Magazine),H(.61f,Contact.Magazine),H(.655f,Contact.Feed,.45f,-.070f,.025f),
            H(.700f,Contact.Feed,.2f,0f,.016f),H(.730f,Contact.Cover,.8f,0f,.028f),
            H(.788f,Contact.Cover,.4f,0f,0f,0f),H(.84f,Contact.Bolt,.3f,0f,0f,0f),H(.9f,Contact.Bolt),H(.97f,Contact.Hold,.2f),H(1f,Contact.Hold)},
            Right=Rest},
        new Track{
            Body=new[]{K(0f),K(.13f,-7f,19f,-13f),K(.28f,-10f,23f,-17f),K(.36f,-8f,21f,-42f),
                K(.58f,-9f,17f,-47f),K(.73f,-5f,17f,-34f),K(.84f,-3f,12f,-12f),K(.93f,-1f,3f,-3f),K(1f)},
            Shift=new[]{K(0f),K(.15f,-.027f,-.020f,-.050f),K(.30f,-.027f,-.025f,-.068f),
                K(.50f,-.034f,-.032f,-.060f),K(.75f,-.019f,-.012f,-.037f),K(1f)},
            Mag=new[]{K(0f),K(.38f),K(.44f,0f,-.065f,-.005f),K(.51f,-.12f,-.38f,-.10f),
                K(.58f,-.12f,-.38f,-.10f),K(.655f,-.012f,-.090f,-.008f),K(.705f,0f,.005f),K(.735f),K(1f)},
            MagTurn=new[]{K(0f),K(.38f),K(.51f,8f,8f,-23f),K(.58f,8f,8f,-23f),K(.705f),K(1f)},
            Action=new[]{K(0f),K(.125f),K(.190f,0f,58f),K(.280f,.117f,58f),K(.75f,.117f,58f),K(.83f,0f,58f),K(.90f),K(1f)},
            Cover=Zero,HideFrom=.51f,HideTo=.58f,
            Hand=new[]{H(0f,Contact.Hold),H(.32f,Contact.Hold),H(.37f,Contact.Release,.5f),
            H(.41f,Contact.Magazine),H(.51f,Contact.Magazine),H(.58f,Contact.Magazine),H(.71f,Contact.Magazine),
            H(.74f,Contact.MagazineBase,.4f),H(.785f,Contact.Hold,.2f),H(1f,Contact.Hold)},
            Right=new[]{H(0f,Contact.Hold),H(.12f,Contact.Bolt,.3f,0f,0f,0f,0f),H(.20f,Contact.Bolt,0f,0f,0f,0f,48f),
            H(.28f,Contact.Bolt,0f,0f,0f,0f,48f),H(.335f,Contact.Hold),H(.69f,Contact.Hold),
            H(.75f,Contact.Bolt,0f,0f,0f,0f,48f),H(.835f,Contact.Bolt,0f,0f,0f,0f,48f),
            H(.9f,Contact.Bolt),H(.965f,Contact.Hold,.2f),H(1f,Contact.Hold)}},
        new Track{
            Body=new[]{K(0f),K(.12f,-13f,-18f,-20f),K(.25f,-17f,-24f,-35f),K(.42f,-19f,-27f,-42f),
                K(.56f,-13f,-19f,-35f),K(.64f,-7f,-16f,-27f),K(.70f,-11f,-16f,-31f),
                K(.83f,-8f,-10f,-18f),K(.95f,-2f,-2f,-3f),K(1f)},
            Shift=new[]{K(0f),K(.18f,.027f,-.032f,-.075f),K(.40f,.033f,-.040f,-.090f),
                K(.59f,.025f,-.020f,-.060f),K(.65f,.020f,-.005f,-.045f),K(.70f,.020f,-.020f,-.055f),K(1f)},
            Mag=new[]{K(0f),K(.23f),K(.29f,-.018f,-.09f,.010f),K(.39f,-.20f,-.41f,.075f),
                K(.48f,-.20f,-.41f,.075f),K(.56f,-.025f,-.12f,.075f),K(.60f,0f,-.034f,.03f),
                K(.64f,0f,.008f),K(.68f),K(1f)},
            MagTurn=new[]{K(0f),K(.23f),K(.39f,18f,-32f,20f),K(.48f,18f,-32f,20f),K(.56f,15f,-12f,12f),K(.64f),K(1f)},
            Action=Zero,
            Cover=new[]{K(0f),K(.12f),K(.21f,-72f),K(.73f,-72f),K(.8f),K(.82f,-4f),K(.85f),K(1f)},
            HideFrom=.39f,HideTo=.48f,
            Hand=new[]{H(0f,Contact.Hold),H(.11f,Contact.Cover,.4f,0f,0f,0f), H(.20f,Contact.Cover,.2f,0f,0f,0f),
            H(.235f,Contact.Release,.5f,0f,0f,0f), H(.275f,Contact.Magazine),
            H(.39f,Contact.Magazine),H(.48f,Contact.Magazine),H(.66f,Contact.Magazine),
            H(.70f,Contact.Feed,.5f,-.055f,.015f),H(.745f,Contact.Feed,.1f),H(.805f,Contact.Cover,.5f),
            H(.85f,Contact.Motor,.4f,.020f),H(.89f,Contact.Motor),H(.97f,Contact.Hold,.1f),H(1f,Contact.Hold)},Right=Rest}
    };
    /// <summary>
    /// Merges the third track's Right bolt keys and its Hand magazine keys at the same times, so a
    /// single hand works both the bolt and the magazine.
    /// </summary>
    internal static readonly HandKey[] AbyssForegripReload=new[]
    {
        H(0f,Contact.Hold),H(.12f,Contact.Bolt,.3f,0f,0f,0f,0f),H(.20f,Contact.Bolt,0f,0f,0f,0f,48f),
        H(.28f,Contact.Bolt,0f,0f,0f,0f,48f),H(.37f,Contact.Release,.5f),H(.41f,Contact.Magazine),
        H(.51f,Contact.Magazine),H(.58f,Contact.Magazine),H(.71f,Contact.Magazine),
        H(.75f,Contact.Bolt,0f,0f,0f,0f,48f),H(.835f,Contact.Bolt,0f,0f,0f,0f,48f),
        H(.90f,Contact.Bolt),H(.965f,Contact.Hold,.2f),H(1f,Contact.Hold)
    };
    /// <summary>
    /// The key times .14, .28, .59, .78 and .88 match the normalized thresholds of the id 245 shot
    /// cycle in Evaluate, so the hand stays on the bolt while it lifts and travels.
    /// </summary>
    internal static readonly HandKey[] AbyssCycle=new[]
    {
        H(0f,Contact.Hold),H(.14f,Contact.Bolt,.2f),H(.28f,Contact.Bolt,0f,0f,0f,0f,48f),
        H(.59f,Contact.Bolt,0f,0f,0f,0f,48f),H(.78f,Contact.Bolt,0f,0f,0f,0f,48f),H(.88f,Contact.Bolt),H(1f,Contact.Hold)
    };

    private static Key K(float t,float x=0f,float y=0f,float z=0f)=>new(t,x,y,z);
    private static HandKey H(float t,Contact at,float open=0f,float x=0f,float y=0f,float z=0f,float roll=0f,float pitch=0f)
        =>new(t,at,open,x,y,z,roll,pitch);
    /// <summary>
    /// Returns the first key's value at or before its time and the last key's value past the end,
    /// and eases between keys otherwise. For keys at .78 (0) and .815 (.032), t=.7975 gives a=.5,
    /// eased to .5, so x=.016. An empty array throws.
    /// </summary>
    internal static UnityEngine.Vector3 Sample(Key[] keys,float t)
    {
        if(t<=keys[0].T)return keys[0].V;
        for(int i=1;i<keys.Length;i++)if(t<=keys[i].T)
        {
            float a=UnityEngine.Mathf.InverseLerp(keys[i-1].T,keys[i].T,t);
            // Cubic ease 3a²−2a³ gives zero speed at each key; a stays in 0..1 because InverseLerp
            // clamps, so the unclamped lerp cannot overshoot.
            a=a*a*(3f-2f*a);
            return UnityEngine.Vector3.LerpUnclamped(keys[i-1].V,keys[i].V,a);
        }
        return keys[keys.Length-1].V;
    }

    /// <summary>
    /// Past the last key, both outputs are the last key and blend is zero. Before the second key, a
    /// is the first key and the clamped blend starts at 0.
    /// </summary>
    internal static void Hand(HandKey[] keys,float t,out HandKey a,out HandKey b,out float blend)
    {
        a=b=keys[keys.Length-1];blend=0f;
        for(int i=1;i<keys.Length;i++)if(t<=keys[i].T)
        {a=keys[i-1];b=keys[i];blend=UnityEngine.Mathf.SmoothStep(0f,1f,UnityEngine.Mathf.InverseLerp(a.T,b.T,t));return;}
    }

    /// <summary>
    /// Same 243 base as Evaluate; inspect takes its hand keys from NewJaltanixInspect instead of the
    /// reload table.
    /// </summary>
    internal static HandKey[] Service(int id,bool inspect)=>inspect?NewJaltanixInspect.Sequences[id-243].Hand:Reload[id-243].Hand;

    /// <summary>
    /// A negative reload, inspect or shotAge means that channel is inactive. Equip runs from 0 to
    /// 1, and SmoothStep clamps values outside that range.
    /// </summary>
    internal static Frame Evaluate(int id,float reload,float inspect,float equip,float shotAge)
    {
        // default leaves every channel at zero, which is the pose when neither reload nor inspect
        // is active.
        int i=id-243;Frame result=default;
        Track track=Reload[i];
        if(reload>=0f)
        {
            result.Turn=Sample(track.Body,reload);
            result.Shift=Sample(track.Shift,reload);
            result.Mag=Sample(track.Mag,reload);
            result.MagTurn=Sample(track.MagTurn,reload);
            UnityEngine.Vector3 action=Sample(track.Action,reload);
            result.Bolt=action.x;result.BoltLift=action.y;result.Cover=Sample(track.Cover,reload).x;
            // Reload takes priority; the inspect pose applies only when reload is negative.
            result.HideMagazine=reload>=track.HideFrom&&reload<track.HideTo;
        }
        else if(inspect>=0f)result=NewJaltanixInspect.Evaluate(id,inspect);

        if(reload>=0f)
        {
            // hold rises over .025..0.17 and falls over .79..1, so reload .5 gives 1 and reload 1
            // gives 0, fading the grip offset in and out.
            float hold=UnityEngine.Mathf.SmoothStep(0f,1f,UnityEngine.Mathf.InverseLerp(.025f,.17f,reload))*
                (1f-UnityEngine.Mathf.SmoothStep(0f,1f,UnityEngine.Mathf.InverseLerp(.79f,1f,reload)));
            // At full hold, id 243 adds (−.08,.15,.12), 244 adds (−.08,.23,.12), 245 adds
            // (−.08,.18,.12) and 246 adds (−.10,.23,.2).
            result.Shift+=new UnityEngine.Vector3(id==246?-.10f:-.08f,id==245?.18f:id==243?.15f:.23f,id==246?.2f:.12f)*hold;
        }

        // settle is 1 at equip 0 and 0 at equip 1, while lift peaks mid-equip. Equip .5 gives
        // settle .5 and lift .5, which adds 2.5 to Turn.z.
        float settle=1f-UnityEngine.Mathf.SmoothStep(0f,1f,equip);
        float lift=UnityEngine.Mathf.Sin(UnityEngine.Mathf.Clamp01(equip)*UnityEngine.Mathf.PI)*settle;
        // The offsets scale with the table index and alternate sign between even and odd ids; for
        // i=1 the shift is (.045,−.138,−.04) times settle.
        result.Shift+=new UnityEngine.Vector3((i%2==0?-.040f:.045f)*settle,-(.11f+.028f*i)*settle,-.04f*settle);
        result.Turn+=new UnityEngine.Vector3((18+7*i)*settle,(i%2==0?12:-17)*settle,(i%2==0?-18:22)*settle+lift*5f);

        if(shotAge>=0f&&shotAge<1.5f)
        {
            // Recoil decays more slowly for 245 (rate 7) than for the others (rate 18). For id 243
            // at shotAge .1 it is about .165, moving Shift.z back .00165 and Turn.x up about .5.
            float recoil=UnityEngine.Mathf.Exp(-shotAge*(id==245?7:18));
            result.Shift.z-=recoil*(id==245?.04f:.01f);result.Turn.x+=recoil*(id==245?11:id==244?5:3);
            // Shot-driven bolt motion runs only when no reload or inspect pose sets the bolt
            // channels, and it overwrites their zero values.
            if(reload<0f&&inspect<0f)
            {
                // Id 245 runs a full cycle scaled to 1.25 s. Every other id gets a short pulse of
                // .039·sin over the first .12 s, peaking at shotAge .06.
                if(id==245)
                {
                    // Lift rises over p .14..0.28 and falls over .78..0.88, while travel goes out
                    // over .28..0.48 and back over .59..0.78. These reach the same .117 and 58
                    // that id 245's reload Action track uses.
                    float p=shotAge/1.25f;
                    result.BoltLift=58f*UnityEngine.Mathf.SmoothStep(0f,1f,UnityEngine.Mathf.InverseLerp(.14f,.28f,p))*
                        (1f-UnityEngine.Mathf.SmoothStep(0f,1f,UnityEngine.Mathf.InverseLerp(.78f,.88f,p)));
                    result.Bolt=.117f*UnityEngine.Mathf.SmoothStep(0f,1f,UnityEngine.Mathf.InverseLerp(.28f,.48f,p))*
                        (1f-UnityEngine.Mathf.SmoothStep(0f,1f,UnityEngine.Mathf.InverseLerp(.59f,.78f,p)));
                    // The roll dip is zero again from p=1 (shotAge 1.25), while the outer check
                    // keeps this branch running until 1.5.
                    result.Turn.z-=6f*UnityEngine.Mathf.Sin(UnityEngine.Mathf.Clamp01(p)*UnityEngine.Mathf.PI);
                }
                else result.Bolt=.039f*UnityEngine.Mathf.Sin(UnityEngine.Mathf.Clamp01(shotAge/.12f)*UnityEngine.Mathf.PI);
            }
        }
        return result;
    }
}
