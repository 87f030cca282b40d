/*
 * Owns one GlobalBOM editor and switches the calling thread's UI culture to the requested language
 * for as long as the editor exists. The constructor saves the current culture before changing it,
 * and Dispose disposes the editor and then puts the saved culture back.
 */
using System;
using System.Globalization;
using System.Threading;
using GBClassLib;

#pragma warning disable CS1591

namespace Autodesk.IopManaged
{
    internal class IOPxBOMEditorControl : IDisposable
    {
        public GlobalBOM Editor { get; private set; } = null;

        public IOPxBOMEditorControl(int langID, double uiScaleFactorX = 1.0, double uiScaleFactorY = 1.0)
        {
            _cultInfo = Thread.CurrentThread.CurrentUICulture; // store current UI culture
            // If the CultureInfo constructor rejects langID, the empty catch keeps the old culture
            // and construction continues.
            if (_cultInfo.LCID != langID)
            {
                // set specified culture
                try
                {
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo(langID);
                }
                catch { }
            }

            Editor = new GlobalBOM(IOPxGlobalBOMMessageCommTerm.CommTerm, uiScaleFactorX, uiScaleFactorY);
        }

        public void Dispose()
        {
            Editor.Dispose();

            if (Thread.CurrentThread.CurrentUICulture.LCID != _cultInfo.LCID)
            {
                // restore original culture
                Thread.CurrentThread.CurrentUICulture = _cultInfo;
            }
        }

        private CultureInfo _cultInfo;
    }
}
