/*
 * Ninject provider that returns the single Outlook Application object passed to its constructor
 * for every request.
 */
using Ninject.Activation;

namespace miriDor.Modules
{
	class OutlookApplicationProvider:Provider<Microsoft.Office.Interop.Outlook.Application>
	{
		public Microsoft.Office.Interop.Outlook.Application outlookApp { get; set; }

		public OutlookApplicationProvider(Microsoft.Office.Interop.Outlook.Application outlookApp)
		{
			this.outlookApp = outlookApp;
		}
		
		protected override Microsoft.Office.Interop.Outlook.Application CreateInstance(IContext context)
		{
			return outlookApp;
		}
	}
}
