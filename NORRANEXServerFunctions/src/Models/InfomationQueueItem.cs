/*
 * Holds one thing to fetch, and DownloadData fetches it with the client from Downloader.GetClient.
 * It checks the plain file first, then captions, then a video, then a playlist, and otherwise a
 * channel or user. A plain file gives one SavedVideoObject with RegularFile set and writes
 * nothing. Captions are written as .srt files and give an empty array. Every video found is passed
 * to Save, which writes its info and thumbnails and returns it with this item's resolution.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NORRANEX.Server.Functions;
using YoutubeExplode;
using YoutubeExplode.Channels;
using YoutubeExplode.Common;
using YoutubeExplode.Playlists;
using YoutubeExplode.Videos;
using YoutubeExplode.Videos.ClosedCaptions;

namespace NORRANEX.Server.Models
{
    // One entry of Downloader's info queue: a video, playlist, channel, user, plain file or a video's captions.
    public class InfomationQueueItem
    {
        /// <summary>
        /// Each public constructor sets one of these targets; the captions constructor sets video
        /// together with the captions flag.
        /// </summary>
        VideoId? video;
        PlaylistId? playlist;
        ChannelId? channel;
        UserName? user;
        Uri file;
        bool captions;
        Resolution resolution;

        public bool DownloadActualDataAfterwards { get; }

        /// <summary>
        /// Shared by every public constructor to store the resolution and the after-download flag.
        /// </summary>
        InfomationQueueItem(Resolution res, bool downloadActualDataAfterwards)
        {
            resolution = res;
            DownloadActualDataAfterwards = downloadActualDataAfterwards;
        }
        public InfomationQueueItem(VideoId id, Resolution res, bool downloadActualDataAfterwards) : this(res, downloadActualDataAfterwards)
        {
            video = id;
        }
        public InfomationQueueItem(PlaylistId id, Resolution res, bool downloadActualDataAfterwards) : this(res, downloadActualDataAfterwards)
        {
            playlist = id;
        }
        public InfomationQueueItem(ChannelId id, Resolution res, bool downloadActualDataAfterwards) : this(res, downloadActualDataAfterwards)
        {
            channel = id;
        }
        public InfomationQueueItem(UserName id, Resolution res, bool downloadActualDataAfterwards) : this(res, downloadActualDataAfterwards)
        {
            user = id;
        }
        // A plain file, queued for download.
        public InfomationQueueItem(Uri uri) : this(Resolution.NoConvert, true)
        {
            file = uri;
        }
        // The video's closed captions.
        public InfomationQueueItem(VideoId id) : this(Resolution.NoConvert, false)
        {
            video = id;
            captions = true;
        }

        public async Task<SavedVideoObject[]> DownloadData()
        {
            YoutubeClient ytc = Downloader.GetClient();
            // Checked before captions and the video ids, so a file item never reaches
            // YoutubeClient.
            if (file != null)
            {
                SavedVideo saved = new SavedVideo() { Id = file.ToString(), Title = file.ToString() };
                return new[] { new SavedVideoObject() { Video = saved, RegularFile = true } };
            }
            if (captions)
            {
                // video is always set here because only the captions constructor sets captions.
                ClosedCaptionManifest manifest = await ytc.Videos.ClosedCaptions.GetManifestAsync(video.Value);
                foreach (ClosedCaptionTrackInfo track in manifest.Tracks)
                    await ytc.Videos.ClosedCaptions.DownloadAsync(track, Path.Combine("Info", video.Value + "." + track.Language.Code + ".srt"));
                return new SavedVideoObject[0];
            }
            List<IVideo> videos = new List<IVideo>();
            if (video != null)
                videos.Add(await ytc.Videos.GetAsync(video.Value));
            else if (playlist != null)
                videos.AddRange(await ytc.Playlists.GetVideosAsync(playlist.Value));
            else
            {
                // Without a channel id, the user name is first resolved to its channel, then that
                // channel's uploads are read.
                ChannelId id = channel ?? (await ytc.Channels.GetByUserAsync(user.Value)).Id;
                videos.AddRange(await ytc.Channels.GetUploadsAsync(id));
            }
            // Save runs for each video in order and writes its files synchronously.
            return videos.Select(Save).ToArray();
        }

        // Writes Info/{id}.json and the thumbnails.
        SavedVideoObject Save(IVideo v)
        {
            // Duration is null for some videos and then becomes 0; fractions are cut off, so 125.9
            // seconds becomes 125.
            SavedVideo saved = new SavedVideo()
            {
                Id = v.Id,
                Title = v.Title,
                AuthorChannelId = v.Author.ChannelId,
                AuthorTitle = v.Author.ChannelTitle,
                Duration = (long)(v.Duration?.TotalSeconds ?? 0)
            };
            // Overwrites any earlier info file for the same id.
            File.WriteAllText(Path.Combine("Info", saved.Id + ".json"), JsonConvert.SerializeObject(saved));
            foreach (Thumbnail t in v.Thumbnails)
                Downloader.DL._DownloadThumbnail(t.Resolution.Width, t.Resolution.Height, saved.Id, t.Url);
            return new SavedVideoObject() { Video = saved, Resolution = resolution };
        }
    }
}
