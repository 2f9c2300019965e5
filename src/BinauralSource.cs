/*
 * Spatializes this object's audio for two ears, relative to the listener. Each frame, Update moves
 * the object by Velocity, applies the fade, and calls Recompute. Recompute turns the
 * listener-local direction, the distance and a throttled occlusion linecast into per-ear target
 * delay, gain and low-pass coefficient. OnAudioFilterRead runs on the audio thread: it downmixes
 * to mono in a ring buffer, reads each ear at a fractional delay, low-pass filters it, and ramps
 * from the previous block's values to the current targets. Until Prime is called, audio passes
 * through untouched.
 */
using UnityEngine;
using static DreadAmbience.Spatial;

namespace DreadAmbience{
public class BinauralSource:MonoBehaviour{
 public Vector3 Velocity;
 public float MinDist=1.5f,MaxDist=45f;
 public float FadeOutAt=-1;
 /// <summary>
 /// Targets are written by Recompute on the main thread and read once per block by
 /// OnAudioFilterRead.
 /// </summary>
 volatile float tDelayL,tDelayR,tGainL,tGainR,tCoefL,tCoefR;
 /// <summary>
 /// The ring length must stay a power of two for the index masks. The largest delay, 0.00066 s at
 /// 48 kHz, is about 32 samples.
 /// </summary>
 readonly float[] ring=new float[1024];int sampleRate=48000;
 float dL,dR,gL,gR,cL,cR,lpL,lpR,lp2L,lp2R,fade=1f;
 int writePos;float occlusion,occlusionTarget,nextOcclusionCheck;
 bool primed;

 void Awake(){sampleRate=AudioSettings.outputSampleRate;}

 /// <summary>
 /// Copies the targets into the current values so the first block starts at the targets instead of
 /// ramping up from zero.
 /// </summary>
 public void Prime(){Recompute(true);dL=tDelayL;dR=tDelayR;gL=tGainL;gR=tGainR;cL=tCoefL;cR=tCoefR;primed=true;}

 void Update(){
  if(Velocity!=Vector3.zero)transform.position+=Velocity*Time.deltaTime;
  if(FadeOutAt>0&&Time.time>FadeOutAt)fade=Mathf.MoveTowards(fade,0,Time.deltaTime/0.8f);
  Recompute(false);
 }

 void Recompute(bool instant){
  var l=Listener();
  // With no listener, gain is fixed and the filter is fully open (coef 1). The delays keep their
  // last values.
  if(l==null){tGainL=tGainR=0.7f;tCoefL=tCoefR=1f;return;}
  var local=l.InverseTransformPoint(transform.position);
  float dist=Mathf.Max(0.05f,local.magnitude);
  float flat=new Vector2(local.x,local.z).magnitude;
  float az=Mathf.Atan2(local.x,local.z);
  float el=Mathf.Atan2(local.y,Mathf.Max(0.01f,flat));
  float lat=Mathf.Sin(az)*Mathf.Cos(el);
  // Directly behind (az=π) gives (1-0.1)/0.9=1. Straight to the side (az=π/2) gives -0.11, which
  // clamps to 0.
  float behind=Mathf.Clamp01((-Mathf.Cos(az)-0.1f)/0.9f)*Mathf.Cos(el);

  if(Time.time>=nextOcclusionCheck||instant){
   nextOcclusionCheck=Time.time+0.15f;
   bool occ=dist>1.2f&&Physics.Linecast(l.position,transform.position,Dread.OcclusionMask,QueryTriggerInteraction.Ignore);
   occlusionTarget=occ?1f:0f;
  }
  // The linecast runs at most every 0.15 s. At 3 per second, a full occlusion change takes about
  // 0.33 s.
  occlusion=instant?occlusionTarget:Mathf.MoveTowards(occlusion,occlusionTarget,Time.deltaTime*3f);

  // Example with MinDist 1.5 and MaxDist 45: at dist 3 this is 0.5×1=0.5. At dist 40 it is
  // 0.0375×0.44.
  float gain=Mathf.Clamp01(MinDist/dist)*Mathf.Clamp01((MaxDist-dist)/(MaxDist*0.25f));
  gain*=Mathf.Lerp(1f,0.45f,occlusion)*Mathf.Lerp(1f,0.85f,behind)*fade;
  float kCutoff=Mathf.Lerp(24000f,6500f,Mathf.Clamp01(dist/MaxDist))*Mathf.Lerp(1f,0.25f,behind);
  float cut=Mathf.Lerp(kCutoff,Mathf.Min(kCutoff,900f),occlusion);
  float lL=Mathf.Clamp01(lat), lR=Mathf.Clamp01(-lat);
  float fcL=cut*Mathf.Lerp(1f,0.12f,lL), fcR=cut*Mathf.Lerp(1f,0.12f,lR);
  // ITD: source toward right -> right ear reached first (delay left line)
  float itdSec=0.00066f*lat;
  const float headShadow=0.5f, headLift=1.12f;
  // Only the far ear is delayed. lat=1 at 48 kHz gives about 31.7 samples on the left.
  tDelayL=Mathf.Max(0,itdSec*sampleRate);
  tDelayR=Mathf.Max(0,-itdSec*sampleRate);
  // head shadow on the far ear; slight pinna lift on the near ear
  tGainL=gain*Mathf.Lerp(1f,headShadow,lL)*Mathf.Lerp(1f,headLift,lR);
  tGainR=gain*Mathf.Lerp(1f,headShadow,lR)*Mathf.Lerp(1f,headLift,lL);
  tCoefL=Coef(Mathf.Max(200f,fcL));
  tCoefR=Coef(Mathf.Max(200f,fcR));
 }

 /// <summary>
 /// One-pole smoothing coefficient. Callers keep fc at 200 Hz or above.
 /// </summary>
 float Coef(float fc){return Mathf.Clamp01(1f-Mathf.Exp(-2f*Mathf.PI*fc/sampleRate));}

 static Transform Listener(){
  var sr=StartOfRound.Instance;
  if(sr!=null&&sr.audioListener!=null)return sr.audioListener.transform;
  var cam=Camera.main;
  return cam!=null?cam.transform:null;
 }

 void OnAudioFilterRead(float[] data,int channels){
  if(!primed||channels<2)return;
  int frames=data.Length/channels;
  int mask=ring.Length-1;
  float step=1f/Mathf.Max(1,frames);
  // Each block ramps linearly from the last values (u=0) toward the targets.
  float dl=dL,dr=dR,gl=gL,gr=gR,cl=cL,cr=cR;
  float qdl=tDelayL,qdr=tDelayR,qgl=tGainL,qgr=tGainR,qcl=tCoefL,qcr=tCoefR;
  for(int i=0;i<frames;i++){
   float u=i*step; int off=i*channels;
   float m=0f; for(int c=0;c<channels;c++)m+=data[off+c]; m/=channels;
   ring[writePos]=m;
   float delayL=dl+(qdl-dl)*u, delayR=dr+(qdr-dr)*u;
   float L=ReadFrac(writePos,delayL,mask);
   float R=ReadFrac(writePos,delayR,mask);
   writePos=(writePos+1)&mask;
   // 2-pole low-pass (two cascaded one-pole stages per ear)
   float coefL=cl+(qcl-cl)*u, coefR=cr+(qcr-cr)*u;
   lpL+=coefL*(L-lpL); lp2L+=coefL*(lpL-lp2L);
   lpR+=coefR*(R-lpR); lp2R+=coefR*(lpR-lp2R);
   data[off+0]=lp2L*(gl+(qgl-gl)*u);
   data[off+1]=lp2R*(gr+(qgr-gr)*u);
   for(int c=2;c<channels;c++)data[off+c]=0f;
  }
  // The targets become the starting point for the next block.
  dL=qdl;dR=qdr;gL=qgl;gR=qgr;cL=qcl;cR=qcr;
 }

 float ReadFrac(int pos,float delay,int mask){
  // Linear interpolation between the samples di and di+1 frames back.
  int di=(int)delay; float f=delay-di;
  float a=ring[(pos-di)&mask], b=ring[(pos-di-1)&mask];
  return a+(b-a)*f;
 }
}
}
