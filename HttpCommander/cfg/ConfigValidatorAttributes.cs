/*
 * Provides path validators for System.Configuration properties. Each ...ValidatorAttribute, placed
 * on a configuration property, gives the configuration system a new validator through
 * ValidatorInstance. The system calls CanValidate and Validate, and a thrown ArgumentException
 * marks the value as invalid. The two string validators skip blank input when allowBlank is set,
 * which is the default, and pass the path test itself to Utils. The list validator checks each
 * element.
 */
using System;
using System.Configuration;
using System.Collections.Generic;

namespace HttpCommander.cfg {
    public class AbsolutePhysicalPathValidator : ConfigurationValidatorBase {
        private bool m_allowBlank;

        public AbsolutePhysicalPathValidator()
            : this(true) { 
        }
        /// <summary>
        /// With allowBlank false, null and empty strings also go through the path check.
        /// </summary>
        public AbsolutePhysicalPathValidator(bool allowBlank) {
            m_allowBlank = allowBlank;
        }

        /// <summary>
        /// CanValidate returns false for any other type, so the validator fits only string
        /// properties.
        /// </summary>
        public override bool CanValidate(Type type) {
            return type == typeof(string);
        }

        /// <summary>
        /// Throws with the rejected value in the message when Utils.VerifyAbsolutePhysicalPath
        /// fails. Otherwise it returns without effect.
        /// </summary>
        public override void Validate(object value) {
            if (m_allowBlank && String.IsNullOrEmpty((string)value)) {
                return;
            }
            if (!Utils.VerifyAbsolutePhysicalPath((string)value)) {
                throw new ArgumentException(String.Format("Invalid absolute path \"{0}\"", value));
            }
        }
    }
    public class AbsolutePhysicalPathValidatorAttribute : ConfigurationValidatorAttribute {
        private bool m_allowBlank;

        public AbsolutePhysicalPathValidatorAttribute()
            : this(true) { 
        }

        public AbsolutePhysicalPathValidatorAttribute(bool allowBlank) {
            m_allowBlank = allowBlank;
        }

        /// <summary>
        /// Creates a new validator on each access, carrying over this attribute's allowBlank flag.
        /// </summary>
        public override ConfigurationValidatorBase ValidatorInstance {
            get {
                return new AbsolutePhysicalPathValidator(m_allowBlank);
            }
        }
    }

    public class ServerMapAndPhysicalPathValidator : ConfigurationValidatorBase {
        private bool m_allowBlank;

        public ServerMapAndPhysicalPathValidator()
            : this(true) { 
        }
        public ServerMapAndPhysicalPathValidator(bool allowBlank) {
            m_allowBlank = allowBlank;
        }

        public override bool CanValidate(Type type) {
            return type == typeof(string);
        }

        /// <summary>
        /// Paths that start with "~" are checked as app-relative by
        /// Utils.VerifyRelativePhysicalPath, and every other value must pass the absolute-path
        /// check. With allowBlank false, null raises "cannot be blank", while an empty string goes
        /// on to the absolute check.
        /// </summary>
        public override void Validate(object value) {
            string s = (string)value;
            if (m_allowBlank && String.IsNullOrEmpty(s)) {
                return;
            }
            if (s == null) {
                throw new ArgumentException("Path cannot be blank");
            }
            if (s.StartsWith("~")) {
                if (!Utils.VerifyRelativePhysicalPath(s)) {
                    throw new ArgumentException(String.Format("Invalid virtual path \"{0}\"", s));
                }
            } else if (!Utils.VerifyAbsolutePhysicalPath(s)) {
                throw new ArgumentException(String.Format("Invalid absolute path \"{0}\"", s));
            }
        }
    }
    public class ServerMapAndPhysicalPathValidatorAttribute : ConfigurationValidatorAttribute {
        private bool m_allowBlank;

        public ServerMapAndPhysicalPathValidatorAttribute()
            : this(true) { 
        }
        public ServerMapAndPhysicalPathValidatorAttribute(bool allowBlank) {
            m_allowBlank = allowBlank;
        }

        public override ConfigurationValidatorBase ValidatorInstance {
            get {
                return new ServerMapAndPhysicalPathValidator(m_allowBlank);
            }
        }
    }

    public class AbsolutePhysicalPathListValidator : ConfigurationValidatorBase {
        public AbsolutePhysicalPathListValidator() { 
        }

        public override bool CanValidate(Type type) {
            return type == typeof(List<string>);
        }

        /// <summary>
        /// A null list is accepted. Otherwise each entry must pass, and scanning stops at the first
        /// bad entry, which is named in the message.
        /// </summary>
        public override void Validate(object value) {
            List<string> list = (List<string>)value;
            if (list == null) {
                return;
            }
            for (int i = 0; i < list.Count; i ++) {
                if (!Utils.VerifyAbsolutePhysicalPath(list[i])) {
                    throw new ArgumentException(String.Format("Invalid absolute path \"{0}\"", list[i]));
                }
            }
        }
    }
    public class AbsolutePhysicalPathListValidatorAttribute : ConfigurationValidatorAttribute {
        public AbsolutePhysicalPathListValidatorAttribute() { 
        }

        public override ConfigurationValidatorBase ValidatorInstance {
            get {
                return new AbsolutePhysicalPathListValidator();
            }
        }
    }
}
