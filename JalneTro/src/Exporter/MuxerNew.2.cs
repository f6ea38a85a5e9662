/*
 * Holds the FFmpeg output state (format context, encoder context, filter graph and its source and
 * sink filter contexts) and a method that pushes one frame into the encoder and writes each packet
 * the encoder returns to the output. The filter description turns frames into rgb32, resamples
 * them to 10 fps and scales them to 320x240 with lanczos. It then splits the stream: one branch
 * feeds palettegen, and the other waits in a fifo until paletteuse applies that palette to it.
 */
using FFmpeg.AutoGen;
using System.Text;

namespace JalneTro.Exporter;

        internal class MuxerNew
        {
            // Input file and stream
            unsafe AVFormatContext* ofmt_ctx;
            // Encoding context
            unsafe AVCodecContext* o_codec_ctx;
            // Filters
            unsafe AVFilterGraph* filter_graph;
            unsafe FilteringContext* filter_ctx;

            string INPUT_PATH = "C:\\temp\\hero5.mp4";
            string OUTPUT_PATH = "C:\\temp\\VUE.gif";
            string filter_descr = "format=pix_fmts=rgb32," +
                         $"fps={10}," +
                         "scale=320:240:flags=lanczos," +
                         "split [o1] [o2];[o1] palettegen [p]; [o2] fifo [o3];[o3] [p] paletteuse";

            // Encode and write one frame to the output file
            unsafe void muxing_one_frame(AVFrame* frame)
            {
                // If the send fails, ret is negative and the receive loop below never runs, so no
                // packet is written for this frame.
                int ret = ffmpeg.avcodec_send_frame(o_codec_ctx, frame);
                
                AVPacket* enc_pkt = ffmpeg.av_packet_alloc();
                
                ffmpeg.av_init_packet(enc_pkt);
                // Receive and write encoded packets
                while (ret >= 0)
                {
                    ret = ffmpeg.avcodec_receive_packet(o_codec_ctx, enc_pkt);
                    // EAGAIN means the encoder needs more input before it can emit another packet,
                    // and EOF means it has been fully drained; either one ends the loop for this
                    // frame.
                    if (ret == ffmpeg.AVERROR<int>(ffmpeg.EAGAIN) || ret == ffmpeg.AVERROR_EOF)
                    {
                        break;
                    }
                    else
                    {
                        ffmpeg.av_write_frame(ofmt_ctx, enc_pkt);
                    }
                }
                // The packet's data is unreferenced and the packet allocated above is then
                // freed.
                ffmpeg.av_packet_unref(enc_pkt);
                ffmpeg.av_packet_free(&enc_pkt);
            }
            /// <summary>
            /// Pairs the buffer source context that frames are fed into with the buffer sink
            /// context that filtered frames are pulled from.
            /// </summary>
            unsafe struct FilteringContext
            {
                public AVFilterContext* buffersink_ctx;
                public AVFilterContext* buffersrc_ctx;
            }
        }
