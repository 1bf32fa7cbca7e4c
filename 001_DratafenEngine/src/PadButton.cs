namespace Dratafen.Engine;

/// The pad buttons we tell apart. The bumpers, triggers and sticks come before
/// Cross Circle Triangle Square.
public enum PadButton { L1, L2, L3, R1, R2, R3, Cross, Circle, Triangle, Square, Options, Touchpad }
