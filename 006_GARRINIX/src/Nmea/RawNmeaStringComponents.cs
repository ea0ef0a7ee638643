/*
 * Splits a raw NMEA sentence held in a span into talker, message, data and checksum slices without
 * allocating strings. FindComponents scans the text and returns (start, length) pairs plus an
 * optional checksum, and the constructors apply those pairs with Slice. The internal constructor
 * lets a caller reuse pairs it already computed. As a ref struct, an instance lives only on the
 * stack, like the spans it holds over the caller's text.
 */
using System;

namespace GARRINIX.Nmea;

public readonly ref struct RawNmeaStringComponents
{
    /// <summary>
    /// Initializes a new instance of the <see cref="RawNmeaStringComponents"/> struct.
    /// </summary>
    public RawNmeaStringComponents(ReadOnlySpan<char> rawNmeaString)
    {
        FullString = rawNmeaString;
        var components = FindComponents(rawNmeaString);

        (var talkerStart, var talkerEnd) = components.Item1;
        (var messageStart, var messageEnd) = components.Item2;
        (var dataStart, var dataEnd) = components.Item3;
               
        // The second value of each pair goes to Slice as a length, not an end index.
        Talker = rawNmeaString.Slice(talkerStart, talkerEnd);
        Message = rawNmeaString.Slice(messageStart, messageEnd);
        RawData = rawNmeaString.Slice(dataStart, dataEnd);
        Checksum = components.Item4;
    }

    internal RawNmeaStringComponents(ReadOnlySpan<char> rawNmeaString, ((int, int), (int, int), (int, int), int?) compoonents)
    {
        FullString = rawNmeaString;
        Talker = rawNmeaString.Slice(compoonents.Item1.Item1, compoonents.Item1.Item2);
        Message = rawNmeaString.Slice(compoonents.Item2.Item1, compoonents.Item2.Item2);
        RawData = rawNmeaString.Slice(compoonents.Item3.Item1, compoonents.Item3.Item2);
        Checksum = compoonents.Item4;
    }

    public ReadOnlySpan<char> FullString { get; }

    public ReadOnlySpan<char> Talker { get; }

    public ReadOnlySpan<char> Message { get; }

    public ReadOnlySpan<char> RawData { get; }

    public int? Checksum { get; }

    /// <summary>
    /// Splits only RawData, so the checksum text is never among the fields when a '*' is present.
    /// </summary>
    public StringSpanSplitter SplitData() => RawData.Split(',');

    internal static ((int, int), (int, int), (int, int), int?)
        FindComponents(ReadOnlySpan<char> rawNmeaString)
    {
        // Some custom commands starts with $P or $R and different format then Nmea
        // in order to not break (or parse wrong) we have to check if it is a custom command
        var first2chars = rawNmeaString.Slice(0, 2);
        // Input whose first two characters are "$p" or "$r", in any case, takes the custom branch;
        // shorter input than two characters makes the earlier Slice throw.
        var isCustomConextCommand = false;
        foreach (var commandPrefix in _customCommandPrefixes)
            if (first2chars.StartsWith(commandPrefix.AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                isCustomConextCommand = true;
                break;
            }

        int talkerStart, talkerEnd, messageStart, messageEnd, dataStart, dataEnd;
        int? checksum;
        if (isCustomConextCommand)
        {
            // The custom talker covers indexes 0 and 1, so it includes the leading '$'.
            talkerStart = 0;
            talkerEnd = 2;
                
            // $RIRAP,IDAPVAL8,000400,8B4B,B73FC049,00000000,400C1245FFFFFFFF,11,3D9AD3FF*69
            // search for comma (,) after message prefix
            var firstCommaAfterMessageCode = rawNmeaString.IndexOf(',');
                
            // Message runs from index 1 to just before the first comma: with the comma at index 6,
            // Slice(1, 5) takes the five characters after '$'.
            messageStart = 1;
            messageEnd = firstCommaAfterMessageCode - 1;
                
            var dataContainer = rawNmeaString.Slice(firstCommaAfterMessageCode + 1);
                
            // $PEVCN,16,1,BD2UTCREALTIME,Input,,,1,1,2,0,2,#,2,*49
            // search for cheksum identifier (*)
            var checksumIndexStart = rawNmeaString.IndexOf('*');
            if (checksumIndexStart > -1)
            {
                dataStart = firstCommaAfterMessageCode + 1;
                // The length drops the trailing '*' and two checksum characters, which assumes the
                // checksum ends the sentence.
                dataEnd = dataContainer.Length - 3; // #,2,*49 => 2,*49 => ,*49 => *49 [3]
                 
                // Get chars after '*' 
                var checksumSlice = rawNmeaString.Slice(checksumIndexStart + 1, 2);
                checksum = checksumSlice.ParseNmeaChecksum();
            }
            else
            {
                dataStart = firstCommaAfterMessageCode + 1;
                dataEnd = dataContainer.Length;
                // With no '*', Checksum stays null and the data runs to the end of the input.
                checksum = null;
            }
        }
        else
        {
            // $GNRMC,131225.00,A,4717.15228,N,00833.9137,E,0.144,66.08,251015,,,A*62
            talkerStart = 1;
            talkerEnd = 2;
            // The standard layout is fixed: '$', two talker characters, three message characters,
            // a comma, then data from index 7.
            messageStart = 3;
            messageEnd = 3;

            // $GNRMC,131225.00,A,4717.15228,N,00833.9137,E,0.144,66.08,251015,,,A*62
            var dataContainer = rawNmeaString.Slice(7);
            var checksumIndexStart = rawNmeaString.IndexOf('*');
            if (checksumIndexStart > -1)
            {
                dataStart = 7;
                dataEnd = dataContainer.Length - 3;

                // Get chars after '*' 
                var checksumSlice = rawNmeaString.Slice(checksumIndexStart + 1, 2);
                checksum = checksumSlice.ParseNmeaChecksum();
            }
            else
            {
                dataStart = 7;
                dataEnd = dataContainer.Length;
                checksum = null;
            }
        }

        return ((talkerStart, talkerEnd), (messageStart, messageEnd), (dataStart, dataEnd), checksum);
    }

    readonly static string[] _customCommandPrefixes = { "$p", "$r" };
}
