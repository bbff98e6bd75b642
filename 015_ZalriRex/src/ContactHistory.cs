/*
 * Runs the GetCustomerHistory stored procedure for one campaign and customer and turns the result
 * set into an HTML table string, with column names as header cells and HTML-encoded text cells.
 * Any exception is written to the trace output, and the caller then gets an empty string instead
 * of a table.
 */
using System;
using System.Data.SqlClient;
using System.Data;
using System.Text;
using System.Web;

namespace ZalriRex
{
	/// <summary>
	/// Reads the campaign history of a customer and renders it as an HTML table.
	/// </summary>
    public static class ContactHistory
	{
        public static string getHistory(string connectionString, string campaignId, string customerId) 
		{
			string xmlString = string.Empty;
			SqlConnection conn = null ;
			SqlCommand comm = null;
			SqlDataReader reader=null;
			try
			{
				conn = new SqlConnection( connectionString );
				conn.Open();
				comm = new SqlCommand();
				comm.Connection=conn;
				comm.CommandText="GetCustomerHistory";
				comm.CommandType=CommandType.StoredProcedure;
				SqlParameter parm=new SqlParameter();
				parm.ParameterName="CampaignId";
				parm.Direction=ParameterDirection.Input;
				parm.SqlValue=campaignId;
				comm.Parameters.Add(parm);
				parm=new SqlParameter();
				parm.ParameterName="CustomerId";
				parm.Direction=ParameterDirection.Input;
				parm.SqlValue=customerId;
				comm.Parameters.Add(parm);
				reader=comm.ExecuteReader();
				int counter=0;
				StringBuilder table = new StringBuilder();
				table.AppendFormat("<TABLE class='historyTableLayout' cellpadding='0' cellspacing='0'>\n");
				// The header row is written only while counter is zero, so it comes from the
				// column names at the first row. A result with no rows yields just the opening and
				// closing TABLE tags.
				while (reader.Read())
				{
					if(counter==0)
					{
						table.AppendFormat("<TR>\n");
						for(int ii=0;ii<reader.FieldCount;ii++)
						{
							table.AppendFormat("<TH>{0}</TH>",HttpUtility.HtmlEncode(reader.GetName(ii).Replace('_',' ')));
						}
						table.AppendFormat("</TR>\n");
					}
					table.AppendFormat("<TR>\n");
					for(int ii=0;ii<reader.FieldCount;ii++)
					{
						// The as cast turns any value that is not a string, such as a number, date
						// or DBNull, into null, so those cells render as a non-breaking space, the
						// same as empty text.
						string cs=HttpUtility.HtmlEncode(reader.GetValue(ii) as string); 
						if(string.IsNullOrEmpty(cs))
							table.AppendFormat("<TD>&nbsp;</TD>");
						else
							table.AppendFormat("<TD>{0}</TD>",cs);
					}
					table.AppendFormat("</TR>\n");
					counter++;
				}
				table.AppendFormat("</TABLE>\n");
				
				return table.ToString();
			}
			catch(Exception ex)
			{
				System.Diagnostics.Trace.WriteLine(ex.ToString());
			}
			finally
			{
				// Each close has its own try so that a failure closing the reader still lets the
				// connection close.
				try{if(reader!=null) reader.Close();}catch{}
				try{if(conn!=null)conn.Close();}catch{}
			}
			return xmlString;
		}
    }
}
