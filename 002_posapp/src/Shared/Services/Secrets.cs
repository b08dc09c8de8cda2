/*
 * Joins the two parts of a fixed salt into one text, part A then part B, as VerificationService
 * uses it.
 */
using System.Text;

namespace pos_app.Shared.Services
{
    internal static class Secrets
    {
        internal static string Combine(byte[] partA, byte[] partB)
            => Encoding.UTF8.GetString(partA) + Encoding.UTF8.GetString(partB);
    }
}
