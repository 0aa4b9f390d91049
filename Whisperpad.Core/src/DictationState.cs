/*
 * Names the three stages a dictation moves through: idle, recording, transcribing.
 */
namespace Whisperpad.Core;

public enum DictationState { Idle, Recording, Transcribing }
