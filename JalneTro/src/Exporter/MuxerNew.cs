/*
 * Holds FFmpeg state for encoding frames and writing the packets to an output container, along
 * with a filter description that builds a palette from the stream and applies it.
 */
using FFmpeg.AutoGen;

namespace JalneTro.Exporter
{
    unsafe internal class MuxerNew
    {

        AVFormatContext* ofmt_ctx;
        AVCodecContext* o_codec_ctx;

        void muxing_one_frame(AVFrame* frame)
        {
            // Sends one frame to the encoder, then writes every packet it has ready until the
            // encoder wants more input or has ended; one packet object is reused for each
            // iteration and freed at the end.
            var ret = ffmpeg.avcodec_send_frame(o_codec_ctx, frame);
            AVPacket* enc_pkt = ffmpeg.av_packet_alloc();
            ffmpeg.av_init_packet(enc_pkt);
            while (ret >= 0)
            {
                ret = ffmpeg.avcodec_receive_packet(o_codec_ctx, enc_pkt);
                if (ret == ffmpeg.AVERROR(ffmpeg.EAGAIN) || ret == ffmpeg.AVERROR_EOF)
                {
                    break;
                }
                ffmpeg.av_write_frame(ofmt_ctx, enc_pkt);
            }
            ffmpeg.av_packet_unref(enc_pkt);
            ffmpeg.av_packet_free(&enc_pkt);
        }

        string INPUT_PATH = "C:\\temp\\hero5.mp4";
        string OUTPUT_PATH = "C:\\temp\\VUE.gif";
        /// <summary>
        /// Converts to rgb32, drops to 10 fps and scales to 320x240, then splits the stream so one
        /// branch generates a palette that the other, buffered through fifo, is mapped onto.
        /// </summary>
        string filter_descr = "format=pix_fmts=rgb32,fps=10,scale=320:240:flags=lanczos,split [o1] [o2];[o1] palettegen [p]; [o2] fifo [o3];[o3] [p] paletteuse";
        AVFilterGraph* filter_graph;
        FilteringContext* filter_ctx;
        struct FilteringContext
        {
            public AVFilterContext* buffersink_ctx;
            public AVFilterContext* buffersrc_ctx;
        }

    }
}
