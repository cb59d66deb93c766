namespace Caldevel.Recording;

/// De fasen van een opname, in volgorde: gebied kiezen, klaar, aftellen, opnemen, afronden.
public enum RecordingStage
{
    Idle,
    Selecting,
    Ready,
    Countdown,
    Recording,
    Paused,
    Finishing
}
