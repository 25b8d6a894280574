/*
 * Base64url conversion for JWT segments, plus reflection that flattens an object's public
 * properties and fields into a name-to-value map used as a token payload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace Sydenor.Backend.Jwt
{
	public static class JwtHelper
	{
		public static string Base64UrlEncode(byte[] input)
		{
			var encodeString = Convert.ToBase64String(input);
			// Cutting at the first '=' drops the padding; for example, the single byte 0x01
			// becomes "AQ==" and then "AQ".
			encodeString = encodeString.Split('=')[0];
			encodeString = encodeString.Replace('+', '-');
			encodeString = encodeString.Replace('/', '_');

			return encodeString;
		}

		public static byte[] Base64UrlDecode(string input)
		{
			if (string.IsNullOrEmpty(input))
			{
				throw new ArgumentException("Input null or empty");
			}

			var output = input;
			output = output.Replace('-', '+');
			output = output.Replace('_', '/');

			// Restores the padding removed on encode: a length of 2 mod 4 needs "==" and 3 needs
			// "=", so "AQ" becomes "AQ==". A remainder of 1 can never come from valid base64.
			switch (output.Length % 4)
			{
				case 0:
					break;
				case 2:
					output += "==";
					break;
				case 3:
					output += "=";
					break;
				default:
					throw new Exception("Illegal base64url string!");
			}

			var converted = Convert.FromBase64String(output);
			return converted;
		}

		public static IDictionary<string, object> ToDictionary(object source)
		{
			if (source == null)
			{
				throw new ArgumentNullException(nameof(source));
			}

			var result = new Dictionary<string, object>();
			var sourceType = source.GetType();
			// Readable properties are added first, then public fields, into the same map.
			var sourceProperties = sourceType.GetProperties();
			foreach (var prop in sourceProperties)
			{
				if (!prop.CanRead)
				{
					continue;
				}

				var propertyAttributes = prop.GetCustomAttributes(typeof(DataMemberAttribute), false);
				var dataMemberAttributes = propertyAttributes.OfType<DataMemberAttribute>().ToList();
				if (dataMemberAttributes.Any())
				{
					// A DataMember Name overrides the member name as the key; Add throws if two
					// members map to the same key.
					result.Add(dataMemberAttributes.First().Name ?? prop.Name, prop.GetValue(source));
				}
				else
				{
					result.Add(prop.Name, prop.GetValue(source));
				}
			}

			var sourceFields = sourceType.GetFields();
			foreach (var prop in sourceFields)
			{
				// Fields marked NonSerialized are left out.
				if (!prop.IsPublic || prop.IsNotSerialized)
				{
					continue;
				}

				var propertyAttributes = prop.GetCustomAttributes(typeof(DataMemberAttribute), false);
				var dataMemberAttributes = propertyAttributes.OfType<DataMemberAttribute>().ToList();
				if (dataMemberAttributes.Any())
				{
					result.Add(dataMemberAttributes.First().Name ?? prop.Name, prop.GetValue(source));
				}
				else
				{
					result.Add(prop.Name, prop.GetValue(source));
				}
			}

			return result;
		}
	}
}
