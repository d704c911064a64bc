using System;

namespace eldaTor.Models
{
    public static class FirebasePathHelper
    {
        private const string FirebaseBaseUrl = "https://firebasestorage.googleapis.com/v0/b/YOUR_FIREBASE_BUCKET/o/";

        public static string ToFirebaseUrl(string gcsPath)
        {
            // Remove prefix "gs://bucket-name/" if exists
            if (gcsPath.StartsWith("gs://"))
            {
                // remove "gs://"
                gcsPath = gcsPath.Substring("gs://".Length);
                // remove "bucket_name/"
                int firstSlash = gcsPath.IndexOf('/');
                if (firstSlash >= 0)
                {
                    // With no slash after the bucket name, the whole remainder is kept as the
                    // object path.
                    gcsPath = gcsPath.Substring(firstSlash + 1);
                }
            }

            // Normalize slashes
            gcsPath = gcsPath.Replace("\\", "/");

            // Encode URI component (essential for paths with spaces or special chars)
            // Firebase needs %2F for slashes.
            string encodedPath = Uri.EscapeDataString(gcsPath).Replace("/", "%2F");
            
            // Re-join with base
            return Services.FirebaseAuthService.CloudUrl(FirebaseBaseUrl + encodedPath + "?alt=media");
        }
    }
}
