/*
 * Animates a king tower's activation by blending sampled local poses read from JSON. Load attaches
 * one component per rig, reparents its parts and shows the idle pose. Bind and Unbind tie the
 * component to an ArenaTower and reset it. A health drop or a destroyed princess tower starts the
 * clock once, and LateUpdate then advances it and reapplies poses. Tower visual bounds are
 * refreshed each time the pose changes.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;

#region Rigid activation animation

[DefaultExecutionOrder(-100)]
internal sealed class ArenaKingActivation : MonoBehaviour {
 private readonly ArenaKingActivationClock clock=new ArenaKingActivationClock();
 private ArenaKingActivationData.Document document;
 private ArenaKingActivationData.Rig rig;
 private Transform[] nodes;
 private ArenaTower owner;
 internal Bounds DeployedBounds{get;private set;}
 internal bool Deploying{get{return clock.Playing;}}
 internal bool Activated{get{return clock.Activated;}}

 internal static void Load(GameObject arena,string directory) {
  ArenaKingActivationData.Document data=ArenaKingActivationData.Read(
   File.ReadAllText(Path.Combine(directory,"ArenaKingActivation.json")));
  Transform[] transforms=arena.GetComponentsInChildren<Transform>(true);
  foreach(ArenaKingActivationData.Rig item in data.rigs){
   // Each track is matched to the first transform with the same name; any missing part or
   // incomplete sample array aborts the load.
   Transform[] owned=item.tracks.Select(track=>transforms.FirstOrDefault(t=>t.name==track.name)).ToArray();
   if(owned.Any(t=>!t) || item.tracks.Any(t=>t.idle==null||t.samples==null||
    t.samples.Length!=ArenaKingActivationClock.SampleCount))
    throw new InvalidDataException("Arena king activation parts/poses are incomplete: "+item.tower);
   // The component goes on the part named after the rig's tower, which must itself be one of the
   // tracks.
   ArenaKingActivation component=owned.First(t=>t.name==item.tower).gameObject.AddComponent<ArenaKingActivation>();
   component.document=data;component.rig=item;component.nodes=owned;
   Renderer[] renderers=owned.SelectMany(n=>n.GetComponents<Renderer>()).ToArray();
   // Bounds are taken from the parts' renderers as they stand before reparenting and before the
   // idle pose is applied.
   Bounds deployed=renderers[0].bounds;
   foreach(Renderer renderer in renderers)deployed.Encapsulate(renderer.bounds);
   component.DeployedBounds=deployed;
   for(int index=0;index<owned.Length;index++){
    string parent=item.tracks[index].parent;
    if(!string.IsNullOrEmpty(parent))
     owned[index].SetParent(owned.First(t=>t.name==parent),true);
   }
   // The clock is not yet activated, so this sets every part to its idle pose.
   component.Apply();
  }
 }

 internal void Bind(ArenaTower tower) {
  owner=tower;clock.Reset();Apply();owner.RefreshVisualBounds();
 }
 internal void Unbind(ArenaTower tower) {
  if(owner!=tower)return;
  ArenaKingCannon turret=tower.GetComponent<ArenaKingCannon>();
  if(turret)turret.RestoreAim();
  owner=null;clock.Reset();Apply();
 }
 internal void Hit(float before,float after) {
  // Playback starts only on a real health drop from a positive value, and only once.
  if(!owner||!owner.Ready||owner.Destroyed||!clock.Hit(before,after))return;
  Apply();owner.RefreshVisualBounds();
 }
 internal void PrincessDestroyed() {
  if(!owner||!owner.Ready||owner.Destroyed||!clock.Trigger())return;
  Apply();owner.RefreshVisualBounds();
 }

 private void LateUpdate() {
  if(!owner||!owner.Ready||owner.Destroyed||!clock.Playing)return;
  clock.Advance(Time.deltaTime);
  Apply();owner.RefreshVisualBounds();
 }

 private void Apply() {
  // The clock frame is mapped to a sample index using the document's first frame and step. With 31
  // and 0.25, frame 40.1 becomes 36.4, which blends samples 36 and 37 at 0.4.
  float frame=clock.Activated?(clock.Frame-document.firstFrame)/document.sampleStep:0f;
  int last=ArenaKingActivationClock.SampleCount-1;
  int first=Mathf.Clamp(Mathf.FloorToInt(frame),0,last);
  int next=Mathf.Min(first+1,last);
  float amount=Mathf.Clamp01(frame-first);
  for(int index=0;index<nodes.Length;index++){
   if(!nodes[index])continue;
   ArenaKingActivationData.Track track=rig.tracks[index];
   ArenaKingActivationData.Pose currentPose=clock.Activated?track.samples[first]:track.idle;
   ArenaKingActivationData.Pose nextPose=clock.Activated?track.samples[next]:currentPose;
   nodes[index].localPosition=Vector3.Lerp(currentPose.position,nextPose.position,amount);
   nodes[index].localRotation=Quaternion.Slerp(currentPose.rotation,nextPose.rotation,amount);
  }
 }
}

internal sealed class ArenaKingActivationClock {
 /// <summary>
 /// With these values the 103 − 31 = 72 frames at a step of 0.25 give 288 intervals, which is 289
 /// samples.
 /// </summary>
 internal const int FramesPerSecond=30,FirstFrame=31,LastFrame=103,SampleCount=289;
 internal const float SampleStep=.25f;
 internal float Frame{get;private set;}=1;
 internal bool Activated{get;private set;}
 internal bool Playing{get{return Activated&&Frame<LastFrame;}}
 internal bool Hit(float before,float after) {
  if(Activated||float.IsNaN(before)||float.IsNaN(after)||before<=0||after>=before) return false;
  return Trigger();
 }
 internal bool Trigger() { if(Activated)return false;Activated=true;Frame=FirstFrame;return true; }
 /// <summary>
 /// Advancing clamps at LastFrame, after which Playing turns false and LateUpdate stops applying
 /// poses.
 /// </summary>
 internal void Advance(float seconds) { if(Playing&&seconds>0&&!float.IsNaN(seconds))Frame=Math.Min(LastFrame,Frame+seconds*FramesPerSecond); }
 internal void Reset() { Activated=false;Frame=1; }
}
#endregion
