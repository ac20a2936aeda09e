/*
 * Castle DynamicProxy interceptor that forwards each proxied call to a maria_internal instance. It
 * resolves the target method through a per-call cache, validates the arguments and pads missing
 * ones with defaults. It then invokes the method inside a PPOBusyForm context, under a lock on the
 * target unless the method is Done or Close. The result passes through marshal_result. Failures go
 * to OnException, which records the last error message and code, can show a message box, and by
 * default has the exception rethrown. Subclasses supply resolve_method and validate_parameters.
 */
using System;
using System.Reflection;
using System.Linq;
using System.Collections.Concurrent;
using System.Windows.Forms;
using Castle.DynamicProxy;
using NLog;
using Brivato.EKKR;
using Brivato.Internal.Validation;
using System.Diagnostics;


namespace Brivato.Internal
{
	abstract class proxy_interceptor : IInterceptor
	{
		static Logger logger = LogManager.GetLogger("API");
		protected readonly maria_internal target;
		/// <summary>
		/// Taken from the ProgIdAttribute on the COM wrapper's type. It stays null when no wrapper
		/// is given, and it is used only in log and error text.
		/// </summary>
		protected string ProgId { get; private set; }
		protected abstract void validate_parameters(MethodInfo intercepted, MethodInfo target,
												   object[] actual_parameters);

		protected abstract MethodInfo resolve_method(IInvocation invocation);
		/// <summary>
		/// Keyed by the intercepted method. Only successful resolutions are stored, so a method
		/// that fails to resolve is looked up again on every call.
		/// </summary>
		private readonly
			ConcurrentDictionary<MethodInfo, MethodInfo> method_cache
			= new ConcurrentDictionary<MethodInfo, MethodInfo>();

		public proxy_interceptor( maria_internal target, object ccw )
		{
			this.target = target;
			if(ccw != null)
				ProgId = ccw.GetType().GetAttribute<System.Runtime.InteropServices.ProgIdAttribute>().Value;
		}

		MethodInfo add_to_cache( MethodInfo method, IInvocation invocation )
		{
			method_cache.AddOrUpdate( invocation.Method, method, ( a, b ) => b );
			return method;
		}

		protected MethodInfo FindMethod( IInvocation invocation )
		{
			MethodInfo res;
			if( method_cache.TryGetValue( invocation.Method, out res ) )
				return res;

			res = resolve_method( invocation );
			if( res != null )
				return add_to_cache( res, invocation );

			// A failed lookup is logged as fatal and thrown directly. Because FindMethod is called
			// outside the inner try blocks in Intercept, this exception bypasses OnException.
			var sig = invocation.Signature();
			logger.Fatal( "Внутренняя ошибка olemanager: невозможно обработать вызов {0}.{1} (метод не найден)",
						 ProgId, sig );
			throw new NotImplementedException( "Внутренняя ошибка olemanager: невозможно обработать вызов {0}.{1} (метод не найден)".FormatWith( ProgId, sig ) );
		}


		public void Intercept( IInvocation invocation )
		{
			if( logger.IsDebugEnabled ) logger.Debug( "вызов: {0}", invocation.Signature() );
			try
			{
				MethodInfo m = FindMethod( invocation );
				try
				{
					// On a validation error, the target is not invoked. Either the original
					// exception is rethrown, or the call returns with ReturnValue left unset.
					validate_parameters( invocation.Method, m, invocation.Arguments );
				}

				catch( Exception E )
				{
					logger.Error( "{0}: {1}", ProgId, E.Message );
					if ( OnException( invocation, E ) == ExceptionHandlingMode.Throw)
						throw; // ALE-44

					return;
				}

				try
				{
					// ALE-48
					object raw_res;
					// Adjusts the argument count to the target's parameter count.
					var args = normalize_args( m, invocation.Arguments );

					using (
						PPOBusyForm.CreateContext( target, m )
						)
					{
						// Done and Close run without taking the target lock, so they are not held
						// up by a call that is in progress.
						if( bypass_lock( m ) )
						{
							raw_res = m.Invoke( target, args );
						}
						else
						{
							// по идее интересуют методы только из maria_internal, но так будет проще-надежнее.
							// заодно если взовемем метод Done на одном обьекте, то будем ждать окончания вызовов на всех остальных
							lock( target )
								raw_res = m.Invoke( target, args );
						}
					}
					invocation.ReturnValue = marshal_result( raw_res, invocation, m );

					// After each successful call except these two getters, the last error message
					// is cleared. The message therefore survives only until the next other call.
					if( m.Name != "GetLastErrorMessage" && m.Name != "GetLastErrorCode" )
						target.SetLastErrorMessage(null);

				}
				catch( TargetInvocationException E ) // может быть как порожденная нами ошибка так и из внутренних вызовов
				{
					var sig = invocation.Signature();
					// Reflection wraps the target's exception. The inner one is unwrapped so that
					// OnException and the caller see the target's own error.
					Exception inner = E.InnerException.Unwrap();
					logger.Error( "Ошибка при выполнении вызова {0}.{1}: {2}", ProgId, sig, (Compact)inner );
					if(logger.IsTraceEnabled)
						logger.Trace( "{0}.{1}: {2}", ProgId, sig, inner );

					if ( OnException( invocation, inner ) == ExceptionHandlingMode.Throw )
						throw inner; // ALE-44
				}
				catch( Exception E ) // внуренние Brivato ошибки
				{
					logger.Fatal( "Внутренняя ошибка при выполнении вызова {0}.{1}: {2}",
								  ProgId, invocation.Signature(),
								  E );
					// E2 is used only for the recorded message. The bare throw rethrows the
					// original E.
					var E2 = new InvalidOperationException( "Внутреняя ошибка: " + E.Message, E );

					if ( OnException( invocation, E2 ) == ExceptionHandlingMode.Throw )
						throw; // ALE-44
				}
			}
			finally
			{
				if( logger.IsDebugEnabled )
					logger.Debug( "вызов отработан: {0} = {1}", invocation.Signature(), invocation.ReturnValue ?? "(null)" );
			}
		}

		static bool bypass_lock( MethodInfo m )
		{
			return m.Name == "Done" || m.Name == "Close";
		}


		static object[] normalize_args( MethodInfo m, object[] args )
		{
			// Example: if the target has 3 parameters and the call passes 1, the first slot is
			// copied and the other two get defaults. Extra arguments beyond the target's parameter
			// count are dropped.
			if( args.Length == m.GetParameters().Length )
				return args;

			// получается ситуация, когда вызывают не с теми аргументами, значения выполняется на траст
			var target_params = m.GetParameters();
			var res = new object[target_params.Length];
			Array.Copy( args, res, Math.Min( args.Length, res.Length ) );
			if( target_params.Length > args.Length )
				for( int i = args.Length; i < res.Length; i++ )
					res[i] = default_value_for_type( target_params[i].ParameterType );

			return res;
		}

		static object default_value_for_type( Type type )
		{
			if( type.IsClass )
				return null;

			// Gives the zero value of a value type, such as 0 for int or false for bool.
			return Activator.CreateInstance( type );

		}
		/// <summary>
		/// Chooses by name, then by compatibility with the call; if several overloads are
		/// compatible, the one of the call's own parameter types is taken, else SingleOrDefault throws.
		/// </summary>
		protected static internal MethodInfo find_exact_match( IInvocation invocation )
		{
			string m_name = invocation.Method.Name;
			// Searches only the public methods of maria_internal.
			MethodInfo[] target_methods = typeof( maria_internal ).GetMethods().Where( m => m.Name == m_name ).ToArray();
			switch( target_methods.Length )
			{
				case 0:
					return null;
				case 1:
					MethodInfo m = target_methods[0];
					if( m.is_compatible_with( invocation ) ) // ALE-38
						return m;

					return null;
				default:
					var compatible = target_methods.Where( m => m.is_compatible_with( invocation ) ).ToArray();
					MethodInfo m2 = compatible.FirstOrDefault( m => invocation.Method.GetParameters().is_compatible_with( m.GetParameters() ) ) ?? compatible.SingleOrDefault();
					if( m2 != null )
						return m2;

					return null;
			}
		}

		/// <summary>
		/// The message is the detailed form when VerboseErrorMessages is set and the short form
		/// otherwise. The error code is set only for the two known exception types and is left
		/// unchanged for all others. This base always returns Throw, and an override can return
		/// another mode to swallow the error.
		/// </summary>
		protected virtual ExceptionHandlingMode OnException(IInvocation invocation, Exception E)
		{
			string msg;
			if( target.VerboseErrorMessages )
				msg = "Ошибка при выполнении вызова {0}.{1}: {2}".FormatWith( ProgId, invocation.Signature(), E.Message );
			else
				msg = "Ошибка при работе с ЭККА: {0}".FormatWith( E.Message );
			target.SetLastErrorMessage( msg );
			if( E is EkkrOperationErrorException )
			{
				var x = (EkkrOperationErrorException)E;
				// The code is taken from the first error in the register's response.
				if (x.Response != null && x.Response.Errors.Any())
					target.SetLastErrorCode( x.Response.Errors[0].Text );
			}
			else if ( E is CustomErrorCodeException )
			{
				var x = (CustomErrorCodeException)E;
				target.SetLastErrorCode( x.ErrorCode );
			}


			// MessageBox.Show blocks the calling thread until the user closes the box.
			if( target.ShowErrorMessages )
				MessageBox.Show( null, msg, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error );

			return ExceptionHandlingMode.Throw;
		}


		/// <summary>
		/// Returns the result unchanged by default. An override can convert it before it reaches
		/// the proxy caller.
		/// </summary>
		protected virtual object marshal_result( object result, IInvocation invocation, MethodInfo target_method )
		{
			return result;
		}

	}
}
