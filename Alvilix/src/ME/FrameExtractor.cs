/*
 * Saves a thumbnail image or fills a folder with frame images from a video, handing the image work
 * to Utilities. GetFrames first creates the folder or deletes its top-level files.
 */
using Avalonia.Media.Imaging;

namespace Alvilix.ME;

public class FrameExtractor
{
    public static void GetFrameThumbnail(string inputVideoFile, string outputFilePath)
    {
		using var image = Utilities.GetImage(inputVideoFile, 960);
		// A null image leaves no file written.
		image?.Save(outputFilePath);

	}

    public static void GetFrames(string inputVideoFile, string outputFilePath)
    {
        
        if (!Directory.Exists(outputFilePath))
        {
	        Directory.CreateDirectory(outputFilePath);
        }
        else
        {
	        // Clear old frames first
	        foreach (var file in Directory.GetFiles(outputFilePath))
	        {
		        File.Delete(file);
	        }
        }

        Utilities.GetImages(inputVideoFile, outputFilePath, 60, 40 , 35);


    }



}
