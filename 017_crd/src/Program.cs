/*
 * Command-line client that turns its positional arguments into a query on a dispatcher URI, sends
 * the request and prints the reply line by line. Reply lines without '=' are echoed as they are.
 * Lines with '=' carry an optional label before the first '=' and a Base64 payload after it. The
 * payload is decoded with BinaryFormatter, limited by the nested binder to a fixed set of value
 * types and arrays of them. Payloads that cannot be decoded are printed as UTF-8 text instead.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;

namespace crd
{
	class Program
	{
		/// <param name="args">base uri of the microservice, action, items, id, key and value</param>
		static void Main( string[] args )
		{
			string uribase = null;
			string action = null;
			string items = null;
			string id = null;
			string key = null;
			string value = null;

			// With no arguments, or with "help" as the first one, only the usage text is printed
			// and no request is made.
			if( args.Length < 1 )
				Help();
			else if( args[0].Equals( "help", StringComparison.OrdinalIgnoreCase ) )
				Help();
			else
			{
				uribase = args[0];
				if( uribase.Equals( "." ) )
					uribase = "http://localhost:8088/dispatcher";

				// Arguments are positional, so a later one can only be given if all earlier ones
				// are. Any that are missing stay null and are left out of the query.
				if( args.Length > 1 )
					action = args[1];
				if( args.Length > 2 )
					items = args[2];
				if( args.Length > 3 )
					id = args[3];
				if( args.Length > 4 )
					key = args[4];
				if( args.Length > 5 )
					value = args[5];

				if( string.IsNullOrEmpty( action ) )
					Help();
				else
				{
					StringBuilder sb = new StringBuilder( uribase );
					sb.Append( "?action=" ).Append( action );
					if( items != null )
						sb.Append( "&items=" ).Append( items );
					if( id != null )
						sb.Append( "&id=" ).Append( id );
					if( key != null )
						sb.Append( "&key=" ).Append( key );
					if( value != null )
						sb.Append( "&value=" ).Append( value );

					HttpWebRequest req = WebRequest.Create( sb.ToString() ) as HttpWebRequest;

					try
					{
						using( var resp = req.GetResponse() as HttpWebResponse )
						{
							using( var rstr = resp.GetResponseStream() )
							{
								TextReader tr = new StreamReader( rstr );
								string line;
								IFormatter fmt = new BinaryFormatter();
								fmt.Binder = new SafeTypeBinder();
								// One stream serves every line. Steps 85 to 88 empty it and rewind
								// it, so bytes from a longer earlier payload never trail a shorter
								// one.
								MemoryStream ms = new MemoryStream();
								while( ( line = tr.ReadLine() ) != null )
								{
									// i is the first '='. When i is 0 the payload has no label.
									int i = line.IndexOf( '=' );
									if( i < 0 )
										Console.WriteLine( line );
									else
									{
										if( 0 < i )
										{
											Console.Write( line.Substring( 0, i ) );
										}

										byte[] bytes = Convert.FromBase64String( line.Substring( i + 1 ) );
										ms.Seek( 0, SeekOrigin.Begin );
										ms.SetLength( 0 );
										ms.Write( bytes, 0, bytes.Length );
										ms.Seek( 0, SeekOrigin.Begin );
										object obj = null;
										try
										{
											// Any failure here, a binder rejection included, is
											// swallowed and leaves obj null. The raw bytes are
											// then shown as text.
											obj = fmt.Deserialize( ms );
										}
										catch
										{ }
										if( obj == null )
										{
											Console.WriteLine( System.Text.Encoding.UTF8.GetString( bytes ) );
										}
										else
										{
											// The label was written without a newline. Decoded
											// values therefore start on their own line, while
											// fallback text stays on the label's line.
											if( 0 < i )
												Console.WriteLine();

											Type t = obj.GetType();
											// Only one-dimensional arrays are listed per element,
											// indexed from the lower bound; int[]{4,5} prints
											// "\t0: 4" and "\t1: 5". Other arrays fall to
											// ToString.
											if( t.IsArray && ( (Array)obj ).Rank == 1 )
											{
												Array array = (Array)obj;
												for( int j = array.GetLowerBound( 0 ); j <= array.GetUpperBound( 0 ); j++ )
												{
													Console.Write( "\t{0}: ", j );
													Console.WriteLine( array.GetValue( j ) );
												}
											}
											else
											{
												Console.Write( "\t" );
												Console.WriteLine( obj.ToString() );
											}
										}
									}
								}

							}
						}
					}
					catch( WebException wx )
					{
						// Connection errors and error status codes surface here, and only their
						// message is printed.
						Console.WriteLine( wx.Message );
					}
				}
			}
		}

		private static void Help()
		{
			Console.WriteLine(
@"Usage:	CRD <DispatcherUri> <Action> <ItemType> [ItemId] [Key] [Value]
	DispatcherUri:	Base URI of the dispatcher service, or a single '.' to use 'http://localhost:8088/dispatcher'
	Action:		Action to perform in either numeric or textuel form. See Dispatcher Client Interface for details
	ItemType:	Type of the target item(s) in either numeric or textual form. See Dispatcher Client Interface for details
	ItemId:		See Dispatcher Client Interface for details
	Key:		See Dispatcher Client Interface for details
	Value:		See Dispatcher Client Interface for details
" );
		}

		/// <summary>
		/// Resolves each type name and strips array layers, so jagged arrays of listed types also
		/// pass. Unresolvable or unlisted types throw, which aborts the deserialization.
		/// </summary>
		private sealed class SafeTypeBinder : SerializationBinder
		{
			private static readonly Type[] Allowed =
			{
				typeof( string ), typeof( bool ), typeof( char ),
				typeof( byte ), typeof( sbyte ), typeof( short ), typeof( ushort ),
				typeof( int ), typeof( uint ), typeof( long ), typeof( ulong ),
				typeof( float ), typeof( double ), typeof( decimal ),
				typeof( DateTime ), typeof( TimeSpan ), typeof( Guid )
			};

			public override Type BindToType( string assemblyName, string typeName )
			{
				Type type = Type.GetType( typeName + ", " + assemblyName, false );
				Type element = type;
				while( element != null && element.IsArray )
					element = element.GetElementType();
				if( element != null && Array.IndexOf( Allowed, element ) >= 0 )
					return type;
				throw new SerializationException( "Type not allowed: " + typeName );
			}
		}
	}
}
