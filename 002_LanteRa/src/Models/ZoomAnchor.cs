/*
 * Defines three zoom anchor choices: none, the start or the end.
 */
namespace LanteRa.Models;

public enum ZoomAnchor
{
    None,
    Start,
    End
}
