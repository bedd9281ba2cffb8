/*
 * Holds a mutable X and Y integer coordinate pair as a value type.
 */
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;

internal struct Position
{

    public int X;

    public int Y;
}
