/*
 * Wraps a native task-data object held by an integer handle, which the constructor creates and the
 * finalizer releases. Values are read and written by integer token, and the whole set is loaded
 * from, saved to or created with either a Connector's handle or local calls. Every overload that
 * takes a Connector stores it in m_Connector and then passes its Handle, so the remote and local
 * forms differ only in which native entry point runs. Getters turn a non-OK status into a
 * fallback: null for strings, 0 for numbers, and false or a caller default for booleans.
 */
using System;
using System.Text;
using Talvivel;

namespace TORTEVIO
{
	//===============================================================================
	// CVVRawDataProxy  
	//===============================================================================
	public class RawDataProxy
	{
		/// <summary>
		/// Set by each method that takes a Connector just before its Handle is used, so it holds
		/// the last Connector passed in.
		/// </summary>
		private Connector			m_Connector;
		private int					m_hTaskData;

		public RawDataProxy()
		{
			// The native call writes the new handle into m_hTaskData through ref, and every other
			// method passes that handle back.
			VTaskDataProxy.vv_createTaskDataProxy(ref m_hTaskData);
		}

		/// <summary>
		/// A finalizer only, with no Dispose, so the native handle lives until garbage collection.
		/// The nonzero check skips release when creation failed.
		/// </summary>
		~RawDataProxy()
		 {
			 if (m_hTaskData != 0)
				VTaskDataProxy.vv_deleteTaskDataProxy(m_hTaskData);
		 }

		//===============================================================================
		// load()
		//===============================================================================
		public int load(Connector theConnector, string fileName)
		{
			m_Connector = theConnector;
			// If theConnector is null, reading its Handle throws NullReferenceException before any
			// native call is made.
			return VTaskDataProxy.vv_loadTaskData(m_hTaskData, m_Connector.Handle, fileName);
		}

		//===============================================================================
		// loadLocally()
		//===============================================================================
		public int load(string fileName)
		{
			// Loads with no connector, so m_Connector keeps whatever an earlier call stored.
			return VTaskDataProxy.vv_loadTaskDataLocally(m_hTaskData, fileName);
		}

		//===============================================================================
		// loadTextContent()
		//===============================================================================
		public int loadContent(Connector theConnector, string fileName, ref object fileContent)
		{
			m_Connector = theConnector;
			// fileContent is passed by ref as an object, so the native call may replace it; the
			// int returned is the native status.
			return VTaskDataProxy.vv_loadTaskDataContent(m_hTaskData, m_Connector.Handle, fileName, ref fileContent);
		}

		//===============================================================================
		// setString()
		//===============================================================================
		public void setString(int token, string str)
		{
			VTaskDataProxy.vv_setString(m_hTaskData, token, str);
		}

		//===============================================================================
		// setStringWithDelete()
		//===============================================================================
		public void setStringWithDelete(int token, string str)
		{
			// A null or empty string removes the token instead of storing an empty value: "" and
			// null both go to vv_deleteToken, while "a" goes to vv_setString.
			if ((str == null) || (str.Length == 0))
				VTaskDataProxy.vv_deleteToken(m_hTaskData, token);
			else
				VTaskDataProxy.vv_setString(m_hTaskData, token, str);
		}

		//===============================================================================
		// setNumeric()
		//===============================================================================
		public void setNumeric(int token, int n)
		{
			VTaskDataProxy.vv_setNumeric(m_hTaskData, token, n);
		}

		//===============================================================================
		// setPassword()
		//===============================================================================
		public void setPassword(int token, string str)
		{
			VTaskDataProxy.vv_setPassword(m_hTaskData, token, str);
		}

		//===============================================================================
		// getString()
		//===============================================================================
		public string getString(int token)
		{
			object result = String.Empty;
			// On any non-OK status this returns null, not the String.Empty that result started
			// with.
			int status = VTaskDataProxy.vv_getString(m_hTaskData, token, ref result);
			if (status == vverrors.VVERR_OK)
				return (string)result;
			else
				return null;
		}

		//===============================================================================
		// getNumeric()
		//===============================================================================
		public int getNumeric(int token)
		{
			int result = 0;
			// A failed read returns 0, the same value as a stored 0, so the result alone cannot
			// tell the two apart.
			int status = VTaskDataProxy.vv_getNumeric(m_hTaskData, token, ref result);
			if (status == vverrors.VVERR_OK)
				return result;
			else
				return 0;
		}

		//===============================================================================
		// getPassword()
		//===============================================================================
		public string getPassword(int token)
		{
			object result = String.Empty;
			// Follows the same rule as getString: null on any non-OK status.
			int status = VTaskDataProxy.vv_getPassword(m_hTaskData, token, ref result);
			if (status == vverrors.VVERR_OK)
				return (string)result;
			else
				return null;
		}

		//===============================================================================
		// getBuildVersion()
		//===============================================================================
		public string getBuildVersion()
		{
			// The buffer's capacity is 100 characters, and the native status is not checked, so a
			// failed call returns whatever the buffer holds.
			StringBuilder sVersion = new StringBuilder(100);
			VTaskDataProxy.vv_getBuildVersion(m_hTaskData, sVersion);
			return sVersion.ToString();
		}

		//===============================================================================
		// getFileVersion()
		//===============================================================================
		public int getFileVersion()
		{
			int nVersion = 0;
			// The native status is ignored; nVersion stays 0 unless the native call writes it.
			VTaskDataProxy.vv_getFileVersion(m_hTaskData, ref nVersion);
			return nVersion;
		}

		//===============================================================================
		// deleteToken()
		//===============================================================================
		public void deleteToken(int token)
		{
			VTaskDataProxy.vv_deleteToken(m_hTaskData, token);
		}

		//===============================================================================
		// getBool()
		//===============================================================================
		public bool getBool(int token)
		{
			int nValue = 0;
			int status = VTaskDataProxy.vv_getBool(m_hTaskData, token, ref nValue);
			// True only when the read succeeds and the stored value is nonzero: OK with 2 gives
			// true, OK with 0 gives false, and a failed read gives false.
			return ((status == vverrors.VVERR_OK) && (nValue != 0));
		}

		//===============================================================================
		// getBoolWithDefault()
		//===============================================================================
		public bool getBoolWithDefault(int token, bool bDefault)
		{
			int nValue = 0;
			int status = VTaskDataProxy.vv_getBool(m_hTaskData, token, ref nValue);
			// Unlike getBool, a failed read falls back to bDefault, so getBoolWithDefault(t, true)
			// returns true when the token cannot be read.
			if (status == vverrors.VVERR_OK)
				return (nValue != 0);

			return bDefault;
		}

		//===============================================================================
		// setBool()
		//===============================================================================
		public void setBool(int token, bool b)
		{
			// Booleans are stored as 1 for true and 0 for false, matching the nonzero test in the
			// getters.
			VTaskDataProxy.vv_setBool(m_hTaskData, token, b ? 1 : 0);
		}

		//===============================================================================
		// createTaskData()
		//===============================================================================
		public int createTaskData(Connector theConnector)
		{
			m_Connector = theConnector;
			// Creates the task data through the connector's handle, reusing the native object made
			// in the constructor.
			return VTaskDataProxy.vv_createTaskData(m_hTaskData, m_Connector.Handle);
		}

		//===============================================================================
		// createRawTaskData()
		//===============================================================================
		public int createTaskData(string buildVersion, int vvcVersion)
		{
			// Creates the task data from caller-supplied version values without a connector, so
			// m_Connector is left unchanged.
			return VTaskDataProxy.vv_createRawTaskData(m_hTaskData, buildVersion, vvcVersion);
		}

		//===============================================================================
		// save()
		//===============================================================================
		public int save(Connector theConnector, string fileName)
		{
			m_Connector = theConnector;
			return VTaskDataProxy.vv_saveTaskData(m_hTaskData, m_Connector.Handle, fileName);
		}

		//===============================================================================
		// saveLocally()
		//===============================================================================
		public int save(string fileName)
		{
			return VTaskDataProxy.vv_saveTaskDataLocally(m_hTaskData, fileName);
		}


		//===============================================================================
		// saveTextContent()
		//===============================================================================
		public int saveContent(Connector theConnector, string fileName, string fileContent)
		{
			m_Connector = theConnector;
			// Here fileContent is passed by value, unlike the ref object that loadContent uses.
			return VTaskDataProxy.vv_saveTaskDataFromContent(m_hTaskData, m_Connector.Handle, fileName, fileContent);
		}
	}
}
