using UnityEngine;

namespace DreadAmbience{
/// <summary>
/// Keeps this object at a set distance, height and angle around the local player's head.
/// Angle is in degrees around the vertical axis; 0 points along the reference forward
/// (the head's flattened forward when yaw-locked, world forward otherwise).
/// </summary>
public class HeadAnchor:MonoBehaviour{
 public bool YawLocked;      // follow head yaw only (pitch/roll stay fixed => stable)
 public float Angle;        // 0-360, degrees
 public float Height,Distance=2.5f;
 public float OrbitDegPerSec,Wobble;
 float seed;
 void Awake(){seed=UnityEngine.Random.value*100f;}
 void LateUpdate(){
  var pc=GameNetworkManager.Instance!=null?GameNetworkManager.Instance.localPlayerController:null;
  var t=pc!=null&&pc.gameplayCamera!=null?pc.gameplayCamera.transform:(Camera.main!=null?Camera.main.transform:null);
  // Without a camera, Angle doesn't advance and the object stays put.
  if(t==null)return;
  Angle+=OrbitDegPerSec*Time.deltaTime;
  // Noise in 0..1 maps to ±Wobble degrees. The per-instance seed keeps anchors from wobbling in
  // step.
  float wob=Wobble>0?(Mathf.PerlinNoise(seed,Time.time*0.35f)-0.5f)*2f*Wobble:0;
  float a=Angle+wob;
  Vector3 fwd=Vector3.forward;
  if(YawLocked){
   // Looking straight up or down flattens forward to nearly zero, so the head's up vector is used
   // instead.
   fwd=t.forward; fwd.y=0; if(fwd.sqrMagnitude<0.01f)fwd=t.up;
   fwd.y=0; fwd.Normalize();
  }
  var dir=Quaternion.Euler(0,a,0)*fwd;
  transform.position=t.position+dir*Distance+Vector3.up*Height;
 }
}
}
