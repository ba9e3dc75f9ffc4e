/*
 * Tracks pointer, button and key state for two players, where side 0 keeps to the left half and
 * side 1 to the right half of a 0–1 screen. Player 1 is driven only by remote events from the
 * bound session. Click and the pressed keys are one-frame edges that last until the next
 * BeginFrame.
 */
using System;
using System.Collections.Generic;

internal sealed class ArenaPlayerInput {
 private readonly HashSet<int> held=new HashSet<int>();
 private readonly HashSet<int> pressed=new HashSet<int>();
 private readonly int side;
 public float X{get;private set;}
 public float Y{get;private set;}
 public bool Click{get;private set;}
 public bool MouseHeld{get;private set;}
 public bool Ready;
 public bool SawMouse{get;private set;}
 public bool SawKeyboard{get;private set;}

 /// <summary>
 /// Each cursor starts centred in its own half.
 /// </summary>
 public ArenaPlayerInput(int side) { this.side=side;X=side==0?.25f:.75f;Y=.5f; }
 public void BeginFrame() { Click=false;pressed.Clear(); }
 public bool KeyPressed(int scan) { return pressed.Contains(scan); }
 public bool KeyHeld(int scan) { return held.Contains(scan); }
 public void Move(float x,float y) {
  if(float.IsNaN(x)||float.IsNaN(y)||float.IsInfinity(x)||float.IsInfinity(y))return;
  // Positions are clamped to the player's half with a small margin, so for side 1 an x of 0.3
  // becomes 0.504.
  X=Math.Max(side==0?.004f:.504f,Math.Min(side==0?.496f:.996f,x));Y=Math.Max(.006f,Math.Min(.994f,y));SawMouse=true;
 }
 public void Mouse(bool down) {
  if(down&&!MouseHeld)Click=true;
  MouseHeld=down;SawMouse=true;
 }
 public void Key(int scan,bool down) {
  if(scan<0||scan>255)return;
  // A key counts as pressed only on its transition from up to down, so repeated down events do not
  // press it again.
  if(down){if(held.Add(scan))pressed.Add(scan);}else held.Remove(scan);
  SawKeyboard=true;
 }
 public void Clear(bool newPlayer=false) { held.Clear();pressed.Clear();Click=false;MouseHeld=false;Ready=false;if(newPlayer){SawMouse=false;SawKeyboard=false;} }
}

internal sealed class ArenaInputState {
 public readonly ArenaPlayerInput[] Players=new ArenaPlayerInput[]{new ArenaPlayerInput(0),new ArenaPlayerInput(1)};
 public uint RemoteSession{get;private set;}
 /// <summary>
 /// A new session resets the remote player entirely, seen-device flags included, and unreadies
 /// player 0.
 /// </summary>
 public void Bind(uint session) { if(session==RemoteSession)return;RemoteSession=session;Players[1].Clear(true);Players[0].Ready=false; }
 public void BeginFrame() { foreach(ArenaPlayerInput input in Players)input.BeginFrame(); }
 public void Clear() { foreach(ArenaPlayerInput input in Players)input.Clear(); }
 public bool Receive(ArenaRemoteEvent e,int width,int height) {
  // A session of 0 means unbound. A matching event returns true even when its type is not handled.
  if(RemoteSession==0||e.Session!=RemoteSession)return false;
  ArenaPlayerInput input=Players[1];
  switch(e.Type) {
  // Relative deltas are in pixels, so at a width of 800 a deltaX of 40 moves the cursor 0.05.
  case 1: if(e.Absolute!=0)input.Move(e.X,e.Y);else input.Move(input.X+(float)e.DeltaX/Math.Max(1,width),input.Y+(float)e.DeltaY/Math.Max(1,height));break;
  case 2: if(e.ButtonOrKey==1)input.Mouse(true);break;
  case 3: if(e.ButtonOrKey==1)input.Mouse(false);break;
  case 5: input.Key(e.ButtonOrKey,true);break;
  case 6: input.Key(e.ButtonOrKey,false);break;
  }
  return true;
 }
}
