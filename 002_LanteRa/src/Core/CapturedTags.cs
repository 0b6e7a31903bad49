/*
 * Holds a snapshot of tag values and embedded pictures, copied out of TagLib so they can be
 * written back to another file later. Each picture's data, type, MIME type and description sit in
 * four parallel arrays that share one index. Numeric fields use zero for "no value".
 */
using TagLib;

namespace LanteRa.Core;

public class CapturedTags
{
    public string? Title { get; set; }
    public string? Album { get; set; }
    public string[]? Performers { get; set; }
    public string[]? AlbumArtists { get; set; }
    public string[]? Composers { get; set; }
    public string[]? Genres { get; set; }
    public string? Comment { get; set; }
    public uint Year { get; set; }
    public uint Track { get; set; }
    public uint TrackCount { get; set; }
    public uint Disc { get; set; }
    public uint DiscCount { get; set; }
    public string? Lyrics { get; set; }
    public string? Copyright { get; set; }

    /// <summary>
    /// Entry k of this array belongs with entry k of PictureTypes, PictureMimeTypes and
    /// PictureDescriptions.
    /// </summary>
    public byte[][]? Pictures { get; set; }
    public PictureType[]? PictureTypes { get; set; }
    public string[]? PictureMimeTypes { get; set; }
    public string[]? PictureDescriptions { get; set; }

    /// <summary>
    /// True only when every text field is null, every list is null or empty, every number is zero
    /// and there are no pictures; the three picture side arrays are not checked.
    /// </summary>
    public bool IsEmpty =>
        Title == null && Album == null && (Performers == null || Performers.Length == 0) &&
        (AlbumArtists == null || AlbumArtists.Length == 0) && (Composers == null || Composers.Length == 0) &&
        (Genres == null || Genres.Length == 0) &&
        Comment == null && Year == 0 && Track == 0 && TrackCount == 0 &&
        Disc == 0 && DiscCount == 0 && Lyrics == null && Copyright == null &&
        (Pictures == null || Pictures.Length == 0);
}
