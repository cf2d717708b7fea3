/*
 * Orders ExceptionNode items by one field chosen by name, in ascending or descending order.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.IO.Compression;

namespace HttpCommander {
    internal sealed class ExceptionNodeComparer : IComparer<ExceptionNode> {

        private bool _descOrAsc = false;
        private string _orterType = "date";

        #region Public method

        internal ExceptionNodeComparer(string orderField, bool descOrAsc) {

            // A null, empty or whitespace-only field name keeps the date default; otherwise it is
            // trimmed and lowercased, so " URL " matches "url".
            if (!string.IsNullOrEmpty(orderField) && orderField.Trim().Length > 0) {
                _orterType = orderField.Trim().ToLower();
            }
            this._descOrAsc = descOrAsc;
        }

        /// <summary>
        /// With no arguments, items sort by date with the newest first.
        /// </summary>
        internal ExceptionNodeComparer() {

            this._descOrAsc = true;
        }

        public int Compare(ExceptionNode x, ExceptionNode y) {

            // A true flag gives -1, which flips each comparison so larger values come first.
            int ret = this._descOrAsc ? -1 : 1;

            switch (this._orterType) {
                case "type":
                    return ret * x.Type.CompareTo(y.Type);
                case "url":
                    return ret * x.Url.CompareTo(y.Url);
                case "msg":
                    return ret * x.Message.CompareTo(y.Message);
                case "info":
                    return ret * x.Info.CompareTo(y.Info);
            }

            // Any unrecognised field name, including "date", falls back to DateTime ordering.
            return ret * x.DateTime.CompareTo(y.DateTime);
        }
        #endregion
    }
}
