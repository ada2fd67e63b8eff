/*
 * Holds a major, minor and patch number plus a text postfix, filled in directly, from a dotted
 * string, or from the string a RawDataProxy returns through load. The second dotted field carries
 * both minor and patch as decimal digits, split with /10 and %10. Equality and all ordering
 * operators compare only major, minor and patch, never the postfix.
 */
namespace TORTEVIO
{
	using System;

	public class BuildVersion
	{
		int nMajor;
		int nMinor;
		int nPatch;
		string strPostfix;
		RawDataProxy		rawDataProxy;
		
		public BuildVersion()
		{
		}
		
		public BuildVersion( int nmajor, int nminor, int npatch)
		{
			set( nmajor, nminor, npatch, string.Empty );
		}
		
		public BuildVersion( string strVersion )
		{
			set( strVersion );
		}
		
		public override string ToString()
		{
			// Writes minor and patch digits back to back, matching the combined second field that
			// set and load parse; 3, 4, 2, "rc" gives "3.42.rc".
			return nMajor.ToString() + "." + nMinor.ToString() + nPatch.ToString() + "." + strPostfix;
		}

		public override bool Equals(object o)
		{
			BuildVersion other = o as BuildVersion;
			// Delegates to the overloaded ==, so two versions differing only in postfix are equal.
			return (object) other != null && this == other;
		}

		public override int GetHashCode()
		{
			// A constant hash keeps equal versions hashing equally, though every instance lands in
			// the same bucket.
			return 0;
		}

		public static bool operator ==(BuildVersion a, BuildVersion b)
		{
		
			// The object casts stop these null checks from recursing into this operator.
			if( (object) a == null && (object) b == null )
				return true;
			
			if( (object) a == null || (object) b == null )
				return false;
			
			if( a.nMajor != b.Major ) return false;
			if( a.nMinor != b.nMinor ) return false;
			if( a.nPatch != b.nPatch ) return false;
			return true;
			     
		}

		/// <summary>
		/// Compares lexicographically, so 2.9.0 &lt; 3.0.0 and 3.1.5 &lt; 3.2.0; both operands are
		/// dereferenced, so a null operand throws.
		/// </summary>
		public static bool operator <(BuildVersion a, BuildVersion b)
		{
			//major
			if( a.nMajor < b.Major ) 
				return true;
			  
			//minor
			if ( a.nMajor == b.nMajor &&  a.nMinor < b.nMinor) 
				return true;
			  
			//patch
			if ( a.nMajor == b.nMajor &&  a.nMinor == b.nMinor && a.nPatch < b.nPatch ) 
				return true;
			   
			return false;
		}

		public static bool operator <=(BuildVersion a, BuildVersion b)
		{
			if ( a < b)
				return true;
			  
			if ( a == b) 
				return true;
			  
			return false;
		}

		public static bool operator >(BuildVersion a, BuildVersion b)
		{
			//major
			if( a.nMajor > b.Major ) 
				return true;
			  
			//minor
			if ( a.nMajor == b.nMajor &&  a.nMinor > b.nMinor) 
				return true;
			  
			//patch
			if ( a.nMajor == b.nMajor &&  a.nMinor == b.nMinor && a.nPatch > b.nPatch ) 
				return true;
			   
			return false;
		}


		public static bool operator >=(BuildVersion a, BuildVersion b)
		{
			if ( a > b)
				return true;
			  
			if ( a == b) 
				return true;
			  
			return false;
		}
		
		
		public static bool operator !=(BuildVersion a, BuildVersion b)
		{
			return !(a == b);
		}
		
		/// <summary>
		/// Any parse or index failure is logged and resets the version to 0.0.0 with an empty
		/// postfix; the method returns 0 in every case.
		/// </summary>
		public int load(RawDataProxy pData)
		{
			try
			{
				rawDataProxy = pData;
				string s = rawDataProxy.getBuildVersion();
				char[] separator = {'.'};
				string[] version = s.Split( separator ); 
				nMajor = int.Parse(version[0]);
				nMinor = int.Parse(version[1]);
				//MinorEdit Split
				if( nMinor > 9)
				{
					// "3.42.rc" gives minor 4, patch 2, while "3.7.rc" keeps minor 7 with patch 0.
					nPatch = nMinor % 10;
					nMinor = nMinor / 10;
				}
				else
                {
                	nPatch = 0;
                }
                // Fewer than three dotted fields throws here and lands in the catch below.
                strPostfix = version[2];
			}
			catch (Exception e)
			{
				Logger.Write(e);
				nMajor = 0;
				nMinor = 0;
				nPatch = 0;
				strPostfix = string.Empty;
			} 
			return 0;
		}
		
		public void set( int nmajor, int nminor, int npatch, string strpostfix )
		{
			nMajor = nmajor;
			nMinor = nminor;
			nPatch = npatch;
			strPostfix = strpostfix;
		}
		
		public void set( string strVersion )
		{
			char[] separator = {'.'};
			string[] version = strVersion.Split( separator ); 
			nMajor = int.Parse(version[0]);
			nMinor = int.Parse(version[1]);
			// Splits even a single digit, so "3.7.x" gives minor 0, patch 7; parse errors
			// propagate to the caller.
			nPatch = nMinor % 10;
			nMinor = nMinor / 10;
			strPostfix = version[2];
		}
		
		int save()
		{
			return 0;
		}
		
		#region Properties
		public int Major
		{
			get
			{
				return nMajor;
			}
			set
			{
				nMajor = value;				
			}
		}
		
		public int Minor
		{
			get
			{
				return nMinor;
			}
			set
			{
				nMinor = value;				
			}
		}
		
		public int Patch
		{
			get
			{
				return nPatch;
			}
			set
			{
				nPatch = value;				
			}
		}
		
		public string Postfix
		{
			get
			{
				return strPostfix;
			}
			set
			{
				strPostfix = value;				
			}
		}
	
		#endregion
	}
}
