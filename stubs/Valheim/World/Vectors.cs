// Stand-in for Valheim (the game): the small integer vectors the game keys zones by.
using System;

public partial struct Vector2s : IEquatable<Vector2s>
{
    public static readonly Vector2s zero = new Vector2s(0, 0);
    public short x;
    public short y;

    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }

    public bool Equals(Vector2s other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2s other && Equals(other);
    public override int GetHashCode() => (x << 16) ^ (ushort)y;
    public static bool operator ==(Vector2s a, Vector2s b) => a.Equals(b);
    public static bool operator !=(Vector2s a, Vector2s b) => !a.Equals(b);
    public static implicit operator Vector2i(Vector2s v) => new Vector2i(v.x, v.y);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public partial struct Vector2i : IEquatable<Vector2i>
{
    public static readonly Vector2i zero = new Vector2i(0, 0);
    public int x;
    public int y;

    public Vector2i(int x, int y) { this.x = x; this.y = y; }

    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i other && Equals(other);
    public override int GetHashCode() => unchecked(x * 73856093 ^ y * 19349663);
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public static explicit operator Vector2s(Vector2i v) => new Vector2s(v.x, v.y);
    public override string ToString() => "(" + x + ", " + y + ")";
}
