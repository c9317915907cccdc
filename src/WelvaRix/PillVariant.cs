/*
 * Declares four enum variants, numbered 0 to 3 in declaration order.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WelvaRix;

internal enum PillVariant
{
    PrimaryViolet,
    CyberCyan,
    Ghost,
    Danger,
}
