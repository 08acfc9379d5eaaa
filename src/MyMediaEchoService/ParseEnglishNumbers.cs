using System;
using System.Collections.Generic;
using System.Linq;

namespace MyMediaEchoService
{
    public static class ParseEnglishNumbers
    {
    	static string[] ones = new string[] { "one", "two", "three", "four", "five", "six", "seven", "eight", "nine" };
        static string[] teens = new string[] { "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen" };
        static string[] tens = new string[] { "ten", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety" };

        private static Dictionary<string, int> modifiers = new Dictionary<string, int>{
		  {"billion", 1000000000},
		  {"million", 1000000},
		  {"thousand", 1000},
		  {"hundred", 100},
		};

/// <summary>
/// Replaces each run of number words with digits, for example "play track twenty one" becomes "play
/// track 21". Other words pass through; the output is lower case with single spaces.
/// </summary>
public static string Convert(string phrase)
{

	try 
	{
  string[] words = phrase.ToLower().Split(new char[] { ' ', '-', ',' }, StringSplitOptions.RemoveEmptyEntries);
  
  string result = "";
  for (int x = 0; x < words.Length; x++)
  {
  	var word = words[x];
  	
  	if (!IsNumberWord(word) || (word.ToLower() == "and"))
  	{
  		//If the word isn't a number word let's move on
  		result += word + " ";
  	}
  	else
  	{
  		// The word is along the lines of fifty thousand
  		string numWord = "";
  		for (;x<words.Length;x++)
  		{
  			if (IsNumberWord(words[x])) numWord += words[x] + " ";
  			else break;
  		}
  		// The inner loop stops one word past the run, so step back to let the outer loop's
  		// increment land on that word.
  		x--;
  		numWord = numWord.Trim();
  		
  		bool includeAnd = false;
  		// A run such as "one hundred and" keeps its trailing "and" as a word, so it is cut off
  		// before parsing and added back after the digits.
  		if (numWord.ToLower().EndsWith(" and")) 
  		{
  			numWord = numWord.Substring(0, numWord.Length - 4);
  			includeAnd = true;
  			
  		}
  		try
  		{
  			result += ParseEnglish(numWord).ToString() + " ";
  			if (includeAnd) result += "and ";
  		}
  		catch (Exception ex)
  		{
  			// An unparsable run is logged and dropped from the output, not kept as words.
  			Logger.Log("Could not parse a word in the number '" + numWord + "' - " + ex.Message);
  		}
  	}
  	
  }
  if (phrase.Trim().ToLower() != result.Trim().ToLower()) Logger.Log("Converted '" + phrase.Trim() + "' to '" + result.Trim() + "'");
  return result.Trim();
	}
	catch (Exception ex)
	{
		Logger.Log("Cannot parse string - " + ex.ToString());
		// On any other failure the original phrase is returned unchanged.
		return phrase;
	}
}

private static bool IsNumberWord(string word)
{
	if (ones.Contains(word.ToLower())) return true;
	if (teens.Contains(word.ToLower())) return true;
	if (tens.Contains(word.ToLower())) return true;
	if (modifiers.Keys.Contains(word.ToLower())) return true;
	if (word == "and") return true;
	return false;
}
		
		/// <summary>
		/// Sums groups in the style "three hundred twenty thousand five": a multiplier word scales
		/// the running value, and the next plain number word keeps a hundreds group running or folds
		/// a larger group into the total. Example: "two thousand five" is 2*1000 + 5 = 2005. Large
		/// values overflow int without a check.
		/// </summary>
		public static int ParseEnglish(string number) {
			string[] words = number.ToLower().Split(new char[] { ' ', '-', ',' }, StringSplitOptions.RemoveEmptyEntries);

            if (number== "eleventy billion")
            {
                return int.MaxValue;
            }
			int globalResult = 0, result = 0;
			var factor = 1;
			foreach (var word in words) {
				if (modifiers.ContainsKey(word)) {
					// Consecutive multipliers multiply together, so "hundred thousand" gives
					// 100000.
					factor *= modifiers[word];
				} else {
					if (factor > 1) {
						if (factor < 1000) {
							result *= factor;
						} else {
							globalResult += result * factor;
							result = 0;
						}
						factor = 1;
					}
					int i;
					if ((i = Array.IndexOf(ones, word) + 1) > 0) {
						result += i;
					} else if ((i = Array.IndexOf(teens, word) + 1) > 0) {
						result += i + 10;
					} else if ((i = Array.IndexOf(tens, word) + 1) > 0) {
						result += i * 10;
					} else if (word != "and") {
						throw new ApplicationException("Unrecognized word: " + word);
					}
				}
			}
			return globalResult + result * factor;
		}
	}
}
