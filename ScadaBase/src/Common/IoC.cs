/*
 * Keeps a process-wide map from a type's simple name to one object. The map is filled either with
 * an existing object or by loading an assembly file and creating an instance of its first exported
 * type assignable to the requested type. Get returns the stored object, or null when there is
 * none.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace ScadaBase.Common
{
    /// <summary>
    /// 控制反转
    /// </summary>
    public static class IoC
    {
        /// <summary>
        /// 对象字典
        /// </summary>
        private static Dictionary<string, object>? ObjectDict;


        /// <summary>
        /// 根据类型注册对象
        /// </summary>
        public static void Register<T>(object obj)
        {
            if (ObjectDict == null)
            {
                ObjectDict = new Dictionary<string, object>();
            }

            // The key is Name without its namespace, and TryAdd keeps the first registration, so a
            // later one under the same name is ignored.
            ObjectDict.TryAdd(typeof(T).Name, obj);
        }

        /// <summary>
        /// 根据类型注册对象
        /// </summary>
        public static void Register<T>(string file)
        {
            // 检查文件是否存在
            if (!File.Exists(file))
            {
                throw new Exception("File not found");
            }

            // 读取程序集
            FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read);
            byte[] buffer = new byte[fs.Length];
            fs.Read(buffer, 0, buffer.Length);
            fs.Close();
            // step records progress: 0 means no matching type was found, 1 means one was found but
            // creation returned null, and 2 means it was registered. The checks below turn 0 and 1
            // into exceptions.
            int step = 0;
            Assembly ass = Assembly.Load(buffer);
            foreach (Type t in ass.ExportedTypes)
            {
                if (typeof(T).IsAssignableFrom(t))
                {
                    step = 1;
                    object? obj = ass.CreateInstance(t.FullName ?? "");
                    if (obj == null)
                    {
                        break;
                    }

                    step = 2;
                    Register<T>(obj);
                    break;
                }
            }

            // 检查注册结果
            if (step == 0)
            {
                throw new Exception("Type not found");
            }
            else if (step == 1)
            {
                throw new Exception("Fail to create instance");
            }
        }

        /// <summary>
        /// 获取对象
        /// </summary>
        public static T? Get<T>() where T : class
        {
            string name = typeof(T).Name;
            if (ObjectDict != null && ObjectDict.ContainsKey(name))
            {
                // The cast throws if the object stored under this name is not a T.
                return (T)ObjectDict[name];
            }
            return default(T);
        }
    }
}
