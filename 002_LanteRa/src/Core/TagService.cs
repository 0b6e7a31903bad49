using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using TagLib;
using Flac = TagLib.Flac;
using Id3v2 = TagLib.Id3v2;
using RiffFile = TagLib.Riff.File;

namespace LanteRa.Core
{
    /// <summary>
    /// Round-trip audio-file metadata through TagLib-Sharp so the editor can preserve
    /// title/artist/album/etc. across a destructive save+reopen. WAV files carry an
    /// ID3v2 chunk plus a standard LIST INFO chunk; FLAC uses its Xiph comment; other
    /// formats use whatever tag TagLib resolves for them.
    /// </summary>
    public static class TagService
    {
        // RIFF INFO keyword IDs (4-char ASCII per Microsoft spec)
        private static class RiffInfoIds
        {
            public const string Title     = "INAM";
            public const string Artist    = "IART";
            public const string Album     = "IPRD";
            public const string Date      = "ICRD";
            public const string TrackNumber = "ITRK";
            public const string Genre     = "IGNR";
            public const string Composer  = "IWRI";
            public const string Comment   = "ICMT";
            public const string Copyright = "ICOP";
        }

        private static class RiffChunkIds
        {
            public const string Riff = "RIFF";
            public const string Wave = "WAVE";
            public const string List = "LIST";
            public const string Info = "INFO";
            public const string Junk = "JUNK";
            public const string Id3  = "id3 ";
        }

        private const string JoinedValueSeparator = "; ";
        private const int FourCcLength = 4;
        private const int ChunkHeaderLength = FourCcLength + sizeof(uint); // 4-char id + 4-byte LE size
        private const int RiffHeaderLength = FourCcLength + sizeof(uint) + FourCcLength; // RIFF + size + WAVE
        private const int RiffSizeFieldOffset = FourCcLength; // size field sits right after "RIFF"
        private const int RiffSizeFieldLength = sizeof(uint);
        private const byte Id3v2VersionForWav = 3;
        // Max bytes we'll treat as benign alignment padding when sliding a dangling
        // JUNK chunk header. Larger gaps are left untouched.
        private const int MaxAbsorbableJunkGap = 16;

        // Valid fourcc chunk-ID range (printable ASCII). Used as a structural sanity
        // gate during chunk walks: a non-printable byte in the header means we've
        // walked off the chunk list (e.g., into audio sample data interpreted as a
        // chunk header) and continuing would corrupt the file.
        private const byte PrintableAsciiFirst = 0x20;
        private const byte PrintableAsciiLast = 0x7E;

        /// <summary>Read tags from the audio file at <paramref name="filePath"/>.
        /// Returns <c>null</c> if the file cannot be opened, in which case the save
        /// proceeds without tag preservation rather than failing outright.</summary>
        public static CapturedTags? ReadTags(string filePath)
        {
            try
            {
                using var file = TagLib.File.Create(filePath);
                // A WAV file reaching here always takes one of the two RIFF paths below; the
                // generic file.Tag path is only for other containers.
                if (file is RiffFile) {
                    // The ID3 chunk is checked on disk first so a WAV with only LIST INFO is read
                    // from that block instead of from an empty ID3 view.
                    if (HasId3Chunk(filePath)) {
                        var id3DataTag = file.GetTag(TagTypes.Id3v2, create: false);
                        // An ID3 chunk that exists but holds no fields falls through to LIST INFO,
                        // so a blank ID3 block never hides real INFO text.
                        if (id3DataTag is not null && !id3DataTag.IsEmpty)
                            return CaptureFrom(id3DataTag);
                    }
                    return ReadStandardRiffInfo(filePath);
                }

                var tag = file.Tag;
                return tag is null ? new CapturedTags() : CaptureFrom(tag);
            }
            catch
            {
                // Any failure to open or parse yields null, which callers treat as "save without
                // tags".
                return null;
            }
        }

        private static CapturedTags CaptureFrom(Tag tag)
        {
            var snapshot = new CapturedTags
            {
                Title = tag.Title,
                Album = tag.Album,
                Performers = tag.Performers,
                AlbumArtists = tag.AlbumArtists,
                Composers = tag.Composers,
                Genres = tag.Genres,
                Comment = tag.Comment,
                Year = tag.Year,
                Track = tag.Track,
                TrackCount = tag.TrackCount,
                Disc = tag.Disc,
                DiscCount = tag.DiscCount,
                Lyrics = tag.Lyrics,
                Copyright = tag.Copyright,
            };

            // The four picture arrays are filled in parallel and share one length; WriteTags
            // indexes them together, so they must stay the same size.
            if (tag.Pictures is { Length: > 0 } pictures)
            {
                snapshot.Pictures          = new byte[pictures.Length][];
                snapshot.PictureTypes      = new PictureType[pictures.Length];
                snapshot.PictureMimeTypes  = new string[pictures.Length];
                snapshot.PictureDescriptions = new string[pictures.Length];
                for (int i = 0; i < pictures.Length; i++)
                {
                    snapshot.Pictures[i]            = pictures[i].Data.Data;
                    snapshot.PictureTypes[i]        = pictures[i].Type;
                    snapshot.PictureMimeTypes[i]    = pictures[i].MimeType;
                    snapshot.PictureDescriptions[i] = pictures[i].Description;
                }
            }
            return snapshot;
        }

        private static CapturedTags? ReadStandardRiffInfo(string filePath)
        {
            try
            {
                using var fs   = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                if (!ValidateRiffWaveHeader(fs)) return null;

                // Only the first LIST chunk whose payload starts with "INFO" is parsed; any later
                // LIST INFO chunks are ignored.
                foreach (var (fourcc, payloadOffset, payloadSize) in EnumerateRiffChunks(fs))
                {
                    // A payload of four bytes or fewer holds at most the list type and no fields.
                    if (fourcc != RiffChunkIds.List || payloadSize <= FourCcLength) continue;

                    var listBytes = new byte[payloadSize];
                    fs.Position   = payloadOffset;
                    // A short read skips this chunk instead of failing the whole read.
                    if (fs.Read(listBytes, 0, (int)payloadSize) != (int)payloadSize) continue;
                    if (!MatchesFourCc(listBytes, 0, RiffChunkIds.Info)) continue;

                    return ParseRiffInfoFields(listBytes);
                }

                // A valid WAV without LIST INFO gives an empty snapshot, not null, so the save
                // still runs.
                return new CapturedTags();
            }
            catch
            {
                return null;
            }
        }

        private static bool HasId3Chunk(string filePath)
        {
            try
            {
                using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                if (!ValidateRiffWaveHeader(fs)) return false;

                foreach (var (fourcc, _, _) in EnumerateRiffChunks(fs))
                    if (fourcc == RiffChunkIds.Id3) return true;

                return false;
            }
            catch
            {
                return false;
            }
        }

        private static IEnumerable<(string fourcc, long payloadOffset, uint payloadSize)>
            EnumerateRiffChunks(Stream fs) {
            long size  = fs.Length;
            // The walk starts after the 12-byte "RIFF" size "WAVE" header; chunk offsets are
            // absolute file positions.
            long off   = RiffHeaderLength;
            var  hdr   = new byte[ChunkHeaderLength];

            // Chunks are read only while a full 8-byte header fits before end of file.
            while (off + ChunkHeaderLength <= size) {
                fs.Position = off;
                if (fs.Read(hdr, 0, ChunkHeaderLength) != ChunkHeaderLength) yield break;
                // RIFF mandates printable ASCII for all four chunk-ID characters.
                // A violating byte here means we've walked off the chunk list (typically
                // into audio sample data); aborting avoids a spurious enumeration over
                // decoded PCM that could send off reading garbage chunk sizes.
                if (!IsPrintableFourCc(hdr)) yield break;

                uint  p   = BitConverter.ToUInt32(hdr, FourCcLength);
                long  pOff = off + ChunkHeaderLength;
                // The end is computed in long, so a size near uint.MaxValue cannot overflow and is
                // caught by the bounds check.
                long  end  = pOff + p;
                if ((p & 1) == 1) end++; // pad byte for odd-sized payload
                // A chunk claiming to run past end of file ends the walk instead of being yielded.
                if (end > size)   yield break;

                yield return (Encoding.ASCII.GetString(hdr, 0, FourCcLength), pOff, p);
                // Each step moves to the next chunk including its pad byte. Example: a chunk at 12
                // with payload 5 ends at 12 + 8 + 5 + 1 = 26.
                off = end;
            }
        }

        private static CapturedTags ParseRiffInfoFields(byte[] body)
        {
            var result = new CapturedTags();
            // Fields start after the four-byte "INFO" list type at the front of body.
            int cur = FourCcLength;
            while (cur + ChunkHeaderLength <= body.Length)
            {
                uint  fieldSize = BitConverter.ToUInt32(body, cur + FourCcLength);
                int   valueOff  = cur + ChunkHeaderLength;
                // A zero-sized field stops parsing, since it would add no data and give no
                // reliable step forward.
                if (fieldSize == 0 || valueOff + fieldSize > body.Length) break;

                int trimLen = (int)fieldSize;
                while (trimLen > 0 && body[valueOff + trimLen - 1] == 0) trimLen--;

                var value = DecodeRiffInfoText(body, valueOff, trimLen);
                // Fields that are empty after trimming leave the snapshot value unchanged.
                if (value.Length > 0)
                {
                    if (MatchesFourCc(body, cur, RiffInfoIds.Title))
                        result.Title = value;
                    else if (MatchesFourCc(body, cur, RiffInfoIds.Artist))
                        result.Performers = SplitJoined(value);
                    else if (MatchesFourCc(body, cur, RiffInfoIds.Album))
                        result.Album = value;
                    else if (MatchesFourCc(body, cur, RiffInfoIds.Genre))
                        result.Genres = SplitJoined(value);
                    else if (MatchesFourCc(body, cur, RiffInfoIds.Composer))
                        result.Composers = SplitJoined(value);
                    else if (MatchesFourCc(body, cur, RiffInfoIds.Comment))
                        result.Comment = value;
                    else if (MatchesFourCc(body, cur, RiffInfoIds.Copyright))
                        result.Copyright = value;
                    // ICRD holds a year or a full "YYYY-MM-DD" date; the year is its first part.
                    else if (MatchesFourCc(body, cur, RiffInfoIds.Date) && uint.TryParse(value.Split('-')[0], out uint y))
                        result.Year = y;
                    else if (MatchesFourCc(body, cur, RiffInfoIds.TrackNumber) && uint.TryParse(value, out uint t))
                        result.Track = t;
                }

                cur = valueOff + (int)fieldSize;
                // An odd-sized field is followed by one pad byte, so the cursor skips it to stay
                // on the even boundary.
                if (fieldSize % 2 != 0) cur++;
            }
            return result;
        }

        private static string[] SplitJoined(string value)
            => value.Split(JoinedValueSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        /// <summary>Decode a RIFF INFO string. Strict UTF-8 (no BOM) is tried first;
        /// on invalid bytes the text is decoded with the system ANSI codepage.</summary>
        private static string DecodeRiffInfoText(byte[] bytes, int offset, int length)
        {
            if (length <= 0) return string.Empty;

            // throwOnInvalidBytes:true so invalid input triggers the ANSI fallback
            // instead of silently decoding to U+FFFD.
            var utf8Strict = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false,
                                              throwOnInvalidBytes: true);
            try
            {
                return utf8Strict.GetString(bytes, offset, length);
            }
            catch (ArgumentException)
            {
                // Bytes weren't valid UTF-8 — fall back to system ANSI codepage.
                return DecodeSystemAnsi(bytes, offset, length);
            }
        }

        private static string DecodeSystemAnsi(byte[] bytes, int offset, int length)
        {
            if (length <= 0) return string.Empty;

            // One extra byte holds a NUL terminator because PtrToStringAnsi reads up to the first
            // zero.
            IntPtr buf    = Marshal.AllocHGlobal(length + 1);
            try
            {
                Marshal.Copy(bytes, offset, buf, length);
                Marshal.WriteByte(buf, length, 0);
                // An embedded zero in the data ends the decoded text at that point.
                return Marshal.PtrToStringAnsi(buf) ?? string.Empty;
            }
            finally
            {
                Marshal.FreeHGlobal(buf);
            }
        }

        /// <summary>Save tags into the file. Returns null on success or an error message
        /// describing the failure (callers can ignore — the audio data has already been
        /// written and is safe).</summary>
        public static string? WriteTags(string filePath, CapturedTags tags)
        {
            // An empty snapshot writes nothing and leaves existing tags on disk as they are.
            if (tags.IsEmpty) return null;

            try
            {
                // This is set only for RIFF files, and is used once TagLib has released the file.
                List<(string Fourcc, string Value)>? riffFields = null;

                using (var file = TagLib.File.Create(filePath))
                {
                    bool isRiff = file is RiffFile;

                    Tag saveTag;
                    if (isRiff) {
                        // Remove leftover LIST chunks from previous saves.
                        file.RemoveTags(TagTypes.RiffInfo | TagTypes.MovieId | TagTypes.DivX);
                        // WAV fields always go into an ID3v2 tag; LIST INFO is rebuilt separately
                        // from that tag after the save.
                        saveTag = file.GetTag(TagTypes.Id3v2, create: true) ?? file.Tag;
                    }
                    else if (file is Flac.File) {
                        saveTag = file.GetTag(TagTypes.Xiph, create: true) ?? file.Tag;
                    }
                    else {
                        saveTag = file.Tag;
                    }

                    // Null strings and zero numbers in the snapshot mean "not captured", so the
                    // tag keeps its existing value instead of being cleared.
                    if (tags.Title is not null) saveTag.Title = tags.Title;
                    if (tags.Album is not null) saveTag.Album = tags.Album;
                    if (tags.Performers is not null) saveTag.Performers = tags.Performers;
                    if (tags.AlbumArtists is not null) saveTag.AlbumArtists = tags.AlbumArtists;
                    if (tags.Composers is not null) saveTag.Composers = tags.Composers;
                    if (tags.Genres is not null) saveTag.Genres = tags.Genres;
                    if (tags.Comment is not null) saveTag.Comment = tags.Comment;
                    if (tags.Year != 0) saveTag.Year = tags.Year;
                    if (tags.Track != 0) saveTag.Track = tags.Track;
                    if (tags.TrackCount != 0) saveTag.TrackCount = tags.TrackCount;
                    if (tags.Disc != 0) saveTag.Disc = tags.Disc;
                    if (tags.DiscCount != 0) saveTag.DiscCount = tags.DiscCount;
                    if (tags.Lyrics is not null) saveTag.Lyrics = tags.Lyrics;
                    if (tags.Copyright is not null) saveTag.Copyright = tags.Copyright;

                    // Pictures are written only when all four parallel arrays are present; they
                    // are taken to be the same length.
                    if (tags.Pictures is not null && tags.PictureTypes is not null
                        && tags.PictureMimeTypes is not null && tags.PictureDescriptions is not null)
                    {
                        var pictures = new IPicture[tags.Pictures.Length];
                        for (int i = 0; i < tags.Pictures.Length; i++)
                            pictures[i] = new Picture(new ByteVector(tags.Pictures[i]))
                            {
                                Type        = tags.PictureTypes[i],
                                MimeType    = tags.PictureMimeTypes[i],
                                Description = tags.PictureDescriptions[i],
                            };
                        // Pictures go through file.Tag, the combined view, rather than saveTag.
                        file.Tag.Pictures = pictures;
                    }

                    // WAV gets an ID3v2.3 tag plus a LIST INFO chunk carrying the same fields.
                    if (isRiff) {
                        if (file.GetTag(TagTypes.Id3v2, create: false) is Id3v2.Tag id3Tag)
                            id3Tag.Version = Id3v2VersionForWav;
                        // The INFO fields are built from saveTag after the values are applied, so
                        // both blocks carry the same text.
                        riffFields = BuildRiffInfoFields(saveTag);
                    }

                    // The ID3v2 defaults are process-wide: force v2.3 only for the WAV
                    // save and restore the previous values afterwards.
                    var savedDefaultVer   = Id3v2.Tag.DefaultVersion;
                    var savedForceDefault = Id3v2.Tag.ForceDefaultVersion;
                    if (isRiff) {
                        Id3v2.Tag.DefaultVersion       = Id3v2VersionForWav;
                        Id3v2.Tag.ForceDefaultVersion  = true;
                    }
                    // The defaults are restored in finally, so a failed save never leaves v2.3
                    // forced for later non-WAV saves.
                    try {
                        file.Save();
                    }
                    finally {
                        if (isRiff) {
                            Id3v2.Tag.ForceDefaultVersion = savedForceDefault;
                            Id3v2.Tag.DefaultVersion      = savedDefaultVer;
                        }
                    }
                }

                // LIST INFO is written only after the using block has disposed the TagLib file, so
                // the raw stream edits do not conflict with TagLib's open handle.
                if (riffFields != null)
                    WriteRiffInfoChunk(filePath, riffFields);

                return null;
            }
            catch (Exception ex)
            {
                // Any failure comes back as a message; audio already written is left in place.
                return ex.Message;
            }
        }

        private static List<(string Fourcc, string Value)> BuildRiffInfoFields(Tag tag) {
            var fields  = new List<(string, string)>();
            var culture = CultureInfo.InvariantCulture;

            // LIST INFO carries plain year and track (not TDRC/TRCK formats).
            void Add(string id, string? value) { if (!string.IsNullOrEmpty(value)) fields.Add((id, value)); }

            Add(RiffInfoIds.Title,       tag.Title);
            Add(RiffInfoIds.Artist,      tag.JoinedPerformers);
            Add(RiffInfoIds.Album,       tag.Album);
            // Invariant culture keeps the digits plain ASCII whatever the user's locale.
            Add(RiffInfoIds.Date,        tag.Year > 0 ? tag.Year.ToString(culture) : null);
            Add(RiffInfoIds.TrackNumber, tag.Track > 0 ? tag.Track.ToString(culture) : null);
            Add(RiffInfoIds.Genre,       tag.JoinedGenres);
            Add(RiffInfoIds.Composer,    tag.JoinedComposers);
            Add(RiffInfoIds.Comment,     tag.Comment);
            Add(RiffInfoIds.Copyright,   tag.Copyright);
            return fields;
        }

        private static void WriteRiffInfoChunk(string filePath, IReadOnlyList<(string Fourcc, string Value)> fields) {
            AppendStandardRiffInfoChunk(filePath, fields);
            // The RIFF size is fixed after appending so it covers the new LIST chunk and any
            // truncation. Example: a file of 1000 bytes gets size 992.
            FixRiffSizeToFileLength(filePath);
        }

        private static bool ValidateRiffWaveHeader(Stream s) {
            if (s.Length < RiffHeaderLength) return false;
            long pos = s.Position;
            s.Position = 0;
            var h = new byte[RiffHeaderLength];
            // On any failure the stream position goes back to where it was; on success it is left
            // just after the 12-byte header.
            if (s.Read(h, 0, RiffHeaderLength) != RiffHeaderLength) { s.Position = pos; return false; }
            bool ok = MatchesFourCc(h, 0, RiffChunkIds.Riff) && MatchesFourCc(h, ChunkHeaderLength, RiffChunkIds.Wave);
            if (!ok) s.Position = pos;
            return ok;
        }

        private static void FixRiffSizeToFileLength(string path) {
            try {
                using var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
                if (!ValidateRiffWaveHeader(fs)) return;

                fs.Position = RiffSizeFieldOffset;
                var sizeBytes = new byte[RiffSizeFieldLength];
                if (fs.Read(sizeBytes, 0, RiffSizeFieldLength) != RiffSizeFieldLength) return;

                uint  currentSize   = BitConverter.ToUInt32(sizeBytes, 0);
                // The RIFF size counts everything after its own 8-byte header, including "WAVE".
                uint  expectedSize  = (uint)(fs.Length - ChunkHeaderLength);
                if (currentSize == expectedSize) return;

                fs.Seek(RiffSizeFieldOffset, SeekOrigin.Begin);
                fs.Write(BitConverter.GetBytes(expectedSize), 0, RiffSizeFieldLength);
            }
            catch { }
        }

        private static void AppendStandardRiffInfoChunk(string path, IReadOnlyList<(string Fourcc, string Value)> fields) {
            try {
                using var body = new MemoryStream();
                body.Write(Encoding.ASCII.GetBytes(RiffChunkIds.Info), 0, FourCcLength);
                foreach (var (fourcc, value) in fields)
                    WriteRiffInfoField(body, fourcc, value);

                using var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
                if (!ValidateRiffWaveHeader(fs)) return;

                // The JUNK gap is absorbed first so the LIST walk that follows can reach end of
                // file instead of stopping on a zero gap.
                AbsorbTrailingJunkGap(fs);
                // Old LIST chunks are stripped even when there are no new fields, so clearing
                // every field removes the old INFO block.
                StripTrailingListChunks(fs);

                // When no field produced data, nothing is appended; the stripped file is left
                // without a LIST chunk.
                if (body.Length <= FourCcLength) return;

                fs.Seek(0, SeekOrigin.End);
                // The new chunk must start on an even offset, so a pad byte is added after an
                // odd-length file.
                if ((fs.Position & 1) != 0) fs.WriteByte(0);

                fs.Write(Encoding.ASCII.GetBytes(RiffChunkIds.List), 0, FourCcLength);
                fs.Write(BitConverter.GetBytes((uint)body.Length), 0, sizeof(uint));

                body.Position = 0;
                body.CopyTo(fs);

                // An odd-sized body gets a pad byte that is not counted in the chunk size.
                if ((body.Length & 1) != 0) fs.WriteByte(0);
            }
            catch { }
        }

        private static void WriteRiffInfoField(Stream s, string fourcc, string value) {
            if (string.IsNullOrEmpty(value)) return;
            // Values are written as UTF-8; the reader tries strict UTF-8 first, so they read back
            // unchanged.
            var data  = Encoding.UTF8.GetBytes(value);
            int total = data.Length + 1; // +1 null terminator
            s.Write(Encoding.ASCII.GetBytes(fourcc), 0, FourCcLength);
            s.Write(BitConverter.GetBytes((uint)total), 0, sizeof(uint));
            s.Write(data, 0, data.Length);
            s.WriteByte(0);
            if ((total & 1) != 0) s.WriteByte(0); // pad to even boundary
        }

        /// <summary>If the file ends with a small zero-filled gap right after the last
        /// valid chunk AND that last chunk is JUNK, fold the gap into the JUNK chunk's
        /// size field so subsequent chunk walks don't see the gap as a chunk header.
        /// Gaps after any other final chunk are left exactly as they are.</summary>
        private static void AbsorbTrailingJunkGap(FileStream fs) {
            try {
                long size = fs.Length;
                if (size < RiffHeaderLength) return;

                long off  = RiffHeaderLength;
                long junkHeaderOff = -1;
                var  junkHeader = new byte[FourCcLength];
                uint junkPayload = 0;
                var  hdr = new byte[ChunkHeaderLength];

                // The loop ends on the last whole chunk with printable id; off is then where the
                // unparsed tail begins.
                while (off < size) {
                    if (off > size - ChunkHeaderLength) break;
                    fs.Position = off;
                    if (fs.Read(hdr, 0, ChunkHeaderLength) != ChunkHeaderLength) return;
                    // Non-printable fourcc means we've hit data, not a header; stop the
                    // walk at the last clean chunk.
                    if (!IsPrintableFourCc(hdr)) break;

                    uint payload = BitConverter.ToUInt32(hdr, FourCcLength);
                    long end    = off + ChunkHeaderLength + payload;
                    if ((payload & 1) == 1) end++;
                    // A chunk that runs past end of file means the layout cannot be trusted, so
                    // nothing is changed.
                    if (end > size) return;

                    junkHeaderOff = off;
                    Array.Copy(hdr, junkHeader, FourCcLength);
                    junkPayload   = payload;
                    off = end;
                }

                if (off >= size) return;                          // exact fit, nothing to do
                if (junkHeaderOff < 0) return;                    // no chunks in file
                if (!MatchesFourCc(junkHeader, 0, RiffChunkIds.Junk)) return; // only JUNK is benign padding

                long gap = size - off;
                // Example: a JUNK chunk ending 6 bytes before end of file, followed by six zeros,
                // has its payload grown by 6.
                if (gap <= 0 || gap > MaxAbsorbableJunkGap) return;

                fs.Position = off;
                var tail = new byte[gap];
                if (fs.Read(tail, 0, (int)gap) != gap) return;
                foreach (byte b in tail) if (b != 0) return; // mid-list truncation, give up

                fs.Position = junkHeaderOff + FourCcLength;
                // The new payload is written into the JUNK size field, four bytes past its id.
                fs.Write(BitConverter.GetBytes((uint)(junkPayload + gap)), 0, sizeof(uint));
            } catch { /* optimization only */ }
        }

        /// <summary>Walk the top-level chunks; if the file ends in trailing LIST INFO
        /// chunk(s) beyond the last other chunk, truncate the file at the first
        /// trailing LIST INFO. Leaves RIFF main data, other LIST types (e.g. adtl cue
        /// labels) and real ID3 chunks intact.</summary>
        private static void StripTrailingListChunks(FileStream fs) {
            try
            {
                long size = fs.Length;
                if (size < RiffHeaderLength) return;

                long firstTrailingListOff = -1;
                long off = RiffHeaderLength;
                var  hdr = new byte[ChunkHeaderLength];
                var  listType = new byte[FourCcLength];
                while (off < size)
                {
                    if (off > size - ChunkHeaderLength) break;
                    fs.Position = off;
                    if (fs.Read(hdr, 0, ChunkHeaderLength) != ChunkHeaderLength) return;
                    // A non-printable id here aborts the strip completely, so no truncation
                    // happens on an unclear layout.
                    if (!IsPrintableFourCc(hdr)) return;

                    uint  payload = BitConverter.ToUInt32(hdr, FourCcLength);
                    long  end     = off + ChunkHeaderLength + payload;
                    if ((payload & 1) == 1) end++;
                    if (end > size) return;

                    // The list type follows the header; only INFO lists are ours to replace.
                    if (MatchesFourCc(hdr, 0, RiffChunkIds.List) && payload >= FourCcLength
                        && fs.Read(listType, 0, FourCcLength) == FourCcLength && MatchesFourCc(listType, 0, RiffChunkIds.Info))
                    {
                        if (firstTrailingListOff < 0) firstTrailingListOff = off;
                    }
                    else
                        // Another chunk after a LIST INFO means the LIST is embedded, not trailing — bail.
                        if (firstTrailingListOff >= 0) return;

                    off = end;
                }

                // A LIST that is the very first chunk is never cut, so the file is not reduced to
                // a bare header.
                if (firstTrailingListOff <= RiffHeaderLength) return; // no trailing LIST, or LIST is the first chunk
                // Truncation drops every LIST INFO from the first trailing one to end of file.
                fs.SetLength(firstTrailingListOff);
            }
            catch { /* optimization only */ }
        }

        private static bool MatchesFourCc(byte[] buffer, int offset, string fourCc)
        {
            for (int i = 0; i < FourCcLength; i++)
                if (buffer[offset + i] != (byte)fourCc[i]) return false;
            return true;
        }

        private static bool IsPrintableFourCc(byte[] header)
        {
            for (int i = 0; i < FourCcLength; i++)
                if (header[i] < PrintableAsciiFirst || header[i] > PrintableAsciiLast) return false;
            return true;
        }
    }
}
