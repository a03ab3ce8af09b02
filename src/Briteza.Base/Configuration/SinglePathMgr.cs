/*
 * Keeps one instance, created with the class, that names the application's template folder as
 * Template under the program's base directory.
 */
using System;
using System.IO;

namespace Briteza.Base.Configuration
{
    /// <summary>
    /// 路径管理（单例）
    /// </summary>
    public class SinglePathMgr
    {
        private static readonly SinglePathMgr m_instance = new SinglePathMgr();

        private SinglePathMgr()
        {
        }

        public static SinglePathMgr GetInstance()
        {
            return m_instance;
        }

        /// <summary>
        /// 应用程序的模板目录：程序目录下的Template
        /// </summary>
        public string GetTemplatePath_App()
        {
            // Only builds the path; it does not check that the folder exists.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Template");
        }
    }
}
