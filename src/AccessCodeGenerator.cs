/*
 * Builds the requested number of codes, each made of the given prefix followed by characters drawn
 * from uppercase letters and digits with the cryptographic random number generator. Codes are not
 * compared with each other.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

public static class AccessCodeGenerator
{
    public static List<string> GenerateRandomCodesWithPrefix(int count, string prefix, int totalLength)
    {
        const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        // Only the characters after the prefix are random. For prefix "AB" and total length 8,
        // each code gets six random characters.
        if (totalLength <= prefix.Length)
            throw new ArgumentException("Total length must be greater than prefix length.");
        int remainingLength = totalLength - prefix.Length;
        List<string> generatedCodes = new List<string>();
        for (int i = 0; i < count; i++)
        {
            char[] randomPart = new char[remainingLength];
            for (int j = 0; j < remainingLength; j++)
            {
                randomPart[j] = chars[RandomNumberGenerator.GetInt32(chars.Length)];
            }
            string code = prefix + new string(randomPart);
            generatedCodes.Add(code);
        }
        return generatedCodes;
    }
}
