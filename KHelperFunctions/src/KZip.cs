using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace KHelperFunctions
{
	/// <summary>
	/// This class contains a manual zip library that is used for the GWA string compress and decompress
	/// </summary>
	public class KZip
	{
		public static string fnCreateGWAString(string strSemicolonSeparatedEmails, System.Text.Encoding Encoding = null)
		{
			if( strSemicolonSeparatedEmails == null ) 
			return null; // Short circuit 
			
			string strBufferData = strSemicolonSeparatedEmails; 
			Encoding = Encoding ?? System.Text.Encoding.UTF8; 
			
			byte[] buffer = Encoding.GetBytes( strBufferData ); 
			MemoryStream ms = new MemoryStream(); 
			GZipStream zip = new GZipStream( ms, CompressionMode.Compress ); 
			zip.Write(buffer, 0, buffer.Length); zip.Close(); 
			return Convert.ToBase64String(ms.ToArray());
		}
		
		public static string fnExtractGWAString( string strData )
		{
			// Converts the base64 data into another string.
			// Some browsers pass the + as something else other than &#032.
			// hence we try to encode first, and if that fails, 
			// we try again with + replacing the spaces
			byte[] todecode_byte = null;
			bool bIsEncoded = false;
			
			try { 
				todecode_byte = Convert.FromBase64String( strData );
				bIsEncoded = true;
			} catch (Exception ) {
				
			}
			if( bIsEncoded == false )
			{
				strData = strData.Replace(" ", "+");
				try {
					todecode_byte = Convert.FromBase64String( strData );
					bIsEncoded = true;
				} catch( Exception)
				{
					
				}
			}
			
			if( bIsEncoded == false )
			{
				return "";
			}
			
			// The decompress function needs a raw ascii byte array, 
			// not a system.char type array. 
			byte[] raw_ascii = new Byte[todecode_byte.Length]; 
			int cnt = 0;
			foreach (byte b in todecode_byte) { 
				char c = (char)b; 
				raw_ascii[cnt++] = (byte)c;  
			} 
			
			// Perform the most typical decompress technique from Microsoft. 
			MemoryStream ms = new MemoryStream(raw_ascii); 
			GZipStream zip = new GZipStream(ms, CompressionMode.Decompress); 
			raw_ascii = new Byte[1024]; 
			StringBuilder sb = new StringBuilder();
			// UTF-8, as compressed: the decoder keeps a character split between two reads
			Decoder utf8 = System.Text.Encoding.UTF8.GetDecoder();
			char[] chars = new char[System.Text.Encoding.UTF8.GetMaxCharCount(raw_ascii.Length)];
			int readcnt;
			while ( (readcnt = zip.Read( raw_ascii, 0, raw_ascii.Length)) != 0) {
				sb.Append(chars, 0, utf8.GetChars(raw_ascii, 0, readcnt, chars, 0));
			}
			zip.Close(); ms.Close();
			zip.Dispose(); ms.Dispose();
			return sb.ToString();
		}
		
		public static string fnConvertFromBase64( string strData )
		{
			byte[] todecode_byte = Convert.FromBase64String(strData);
			string returnedString = System.Text.Encoding.ASCII.GetString(todecode_byte);
			
			return returnedString;	
		}
		
		public static string fnCompressStringData( string strData , System.Text.Encoding Encoding = null )
		{
			string strBufferData = "";
			Encoding = Encoding ?? System.Text.Encoding.UTF8;
			
			byte[] buffer =  Encoding.GetBytes( strData );
			MemoryStream ms = new MemoryStream();
			GZipStream zip = new GZipStream(ms, CompressionMode.Compress);
			zip.Write(buffer, 0, buffer.Length);
			zip.Close();
			strBufferData = Convert.ToBase64String(ms.ToArray());
			
			Console.Write( strBufferData );
			return strBufferData;
		}
		
		public static byte[]  fnCompressStringDataToBytes( string strData , System.Text.Encoding Encoding = null )
		{
			
			Encoding = Encoding ?? System.Text.Encoding.UTF8;
			
			byte[] buffer =  Encoding.GetBytes( strData );
			MemoryStream ms = new MemoryStream();
			GZipStream zip = new GZipStream(ms, CompressionMode.Compress);
			zip.Write(buffer, 0, buffer.Length);
			zip.Close();
			
			return ms.ToArray();
		}
		
		public static string fnDecompressStringData( string strData)
		{
			// Converts the base64 data into another string.
			byte[] todecode_byte = Convert.FromBase64String(strData);
			
			// The decompress function needs a raw ascii byte array,
			// not a system.char type array.
			byte[] raw_ascii = new Byte[todecode_byte.Length]; 
			int cnt = 0;
			foreach (byte b in todecode_byte) { 
				char c = (char)b;
				raw_ascii[cnt++] = (byte)c;
			}
			
			// Perform the most typical decompress technique from Microsoft.
			// Obviously the length of the buffer may have to be adjusted
			// depending upon the size of the string being decompressed
			MemoryStream ms = new MemoryStream(raw_ascii);
			GZipStream zip = new GZipStream(ms, CompressionMode.Decompress);
			raw_ascii = new Byte[1024]; 
			StringBuilder sb = new StringBuilder();
			// UTF-8, as compressed: the decoder keeps a character split between two reads
			Decoder utf8 = System.Text.Encoding.UTF8.GetDecoder();
			char[] chars = new char[System.Text.Encoding.UTF8.GetMaxCharCount(raw_ascii.Length)];
			int readcnt;
			while ( (readcnt = zip.Read( raw_ascii, 0, raw_ascii.Length)) != 0) {
				sb.Append(chars, 0, utf8.GetChars(raw_ascii, 0, readcnt, chars, 0));
			}
			zip.Close(); ms.Close();
			zip.Dispose(); ms.Dispose();
			return sb.ToString();
		}
		
	}
}
