/*
 * Captures microphone audio and plays it back for dead players. DeadVoiceCapture subscribes to
 * Dissonance, reduces input to 16 kHz mono PCM and packs fixed-size VoicePacket frames. Each frame
 * is tagged with round, player, life and a running sequence, and at most four are queued.
 * DeadVoicePlayback keeps a looping silent clip playing so that DeadVoiceOutput's audio filter can
 * pull samples from a VoicePlaybackBuffer at the device output rate.
 */
using System;
using System.Collections.Concurrent;
using DemonCompany.Shared.Networking;
using Dissonance.Audio.Capture;
using NAudio.Wave;
using UnityEngine;
namespace DemonCompany.Mod;
/// <summary>
/// _phase and _sum/_sumCount form the resampling accumulator. _count is the fill level of _samples.
/// </summary>
internal sealed class DeadVoiceCapture:IMicrophoneSubscriber{readonly object _gate=new();readonly ConcurrentQueue<byte[]> _frames=new();readonly short[] _samples=new short[VoicePacket.Samples];bool _enabled;int _round,_life,_count,_sequence;ulong _player;double _phase,_sum;int _sumCount;
/// <summary>
/// Disabling, or changing round, life or player, drops the partial frame and all queued frames so
/// packets never mix identities. _sequence keeps counting.
/// </summary>
public void Configure(bool enabled,int round,ulong player,int life){lock(_gate){if(!enabled||round!=_round||life!=_life||player!=_player){_count=0;_phase=0;_sum=0;_sumCount=0;while(_frames.TryDequeue(out _)){}}_enabled=enabled;_round=round;_player=player;_life=life;}}
 public bool TryReceive(out byte[] data)=>_frames.TryDequeue(out data!);
 public void Reset(){lock(_gate){_count=0;_phase=0;_sum=0;_sumCount=0;while(_frames.TryDequeue(out _)){}}}
 /// <summary>
 /// Input below 16 kHz is ignored. Stepping by the channel count reads only the first channel of
 /// each frame. At 48 kHz, _phase gains 16000 per frame and crosses the rate every third frame, so
 /// each output sample averages three inputs. When the queue holds four frames, the oldest is
 /// dropped.
 /// </summary>
 public void ReceiveMicrophoneData(ArraySegment<float> buffer,WaveFormat format){lock(_gate){if(!_enabled||buffer.Array==null||format.Channels<1||format.SampleRate<16_000)return;
 // Mono Dissonance audio can be 48, 44.1, 24 kHz, etc. Average each source frame and emit exact
 // 16 kHz mono PCM through a bounded accumulator; never assume a particular headset/driver rate.
 for(int i=0;i<buffer.Count;i+=format.Channels){_sum+=buffer.Array[buffer.Offset+i];_sumCount++;_phase+=16_000;if(_phase<format.SampleRate)continue;_phase-=format.SampleRate;double sample=Math.Clamp(_sum/_sumCount,-1,1);_sum=0;_sumCount=0;_samples[_count++]=(short)(sample*32767);if(_count==VoicePacket.Samples){_count=0;while(_frames.Count>=4)_frames.TryDequeue(out _);_frames.Enqueue(VoicePacket.Create(_round,_player,_life,++_sequence,_samples));}}}}
}
internal sealed class DeadVoicePlayback:IDisposable{readonly GameObject _object;readonly AudioClip _clip;readonly AudioSource _source;readonly DeadVoiceOutput _output;
/// <summary>
/// OutputRate takes the device rate, replacing the 48 kHz default.
/// </summary>
public DeadVoicePlayback(){_object=new("DemonCompany.DeadVoice");_source=_object.AddComponent<AudioSource>();_source.spatialBlend=0;_source.loop=true;_source.playOnAwake=false;_output=_object.AddComponent<DeadVoiceOutput>();_output.OutputRate=AudioSettings.outputSampleRate;
 // Supply one permanent mono clip and join its buffer inside Unity's native audio callback.
 // This avoids per-package SetData/PCMCallback marshalling.
 _clip=AudioClip.Create("Dead voice",16_000,1,16_000,false);_source.clip=_clip;_source.Play();}
/// <summary>
/// Volume is applied on every add, so the latest caller's value wins.
/// </summary>
public void Add(byte[] data,float volume){_source.volume=volume;_output.Buffer.Add(data);}
public void Dispose(){_source.Stop();UnityEngine.Object.Destroy(_object);UnityEngine.Object.Destroy(_clip);}}
/// <summary>
/// Runs on Unity's audio thread, filling each callback's interleaved buffer from the playback
/// buffer at OutputRate.
/// </summary>
internal sealed class DeadVoiceOutput:MonoBehaviour{public VoicePlaybackBuffer Buffer{get;}=new();public int OutputRate{get;set;}=48_000;void OnAudioFilterRead(float[] samples,int channels)=>Buffer.Read(samples,channels,OutputRate);}
