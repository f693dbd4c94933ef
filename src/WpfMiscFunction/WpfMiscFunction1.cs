using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Runtime.InteropServices;

namespace WpfMiscFunction
{
    public class WpfMiscFunction1
    {        
        /// <summary>
        /// Walks up the visual tree and returns the nearest ancestor of type T, or null if there is
        /// none.
        /// </summary>
        public static T GetParent<T>(DependencyObject child) where T : DependencyObject
        {
            //get parent item
            DependencyObject parentObject = VisualTreeHelper.GetParent(child);
            //we've reached the end of the tree
            if (parentObject == null) return null;

            //check if the parent matches the type we're looking for
            T parent = parentObject as T;
            if (parent != null)
            {
                return parent;
            }
            else
            {
                //use recursion until it reaches a Parent of the correct type
                return GetParent<T>(parentObject);
            }
        }
		
		/// <summary>
        /// 通过反射将字节流转换为结构体数据类型
        /// </summary>
        /// <param name="bytes">字节流</param>
        /// <param name="type">目标类型</param>
        /// <returns>对象</returns>
        public static object BytesToStruts(byte[] bytes, Type type)
        {
            
            int size = Marshal.SizeOf(type);
  
            // A buffer smaller than the struct returns null instead of throwing, so a cast to a
            // value type at the call site would fail.
            if (size > bytes.Length)
            {
                return null;
            }
            //分配结构体内存空间
            IntPtr structPtr = Marshal.AllocHGlobal(size);
            //将byte数组拷贝到分配好的内存空间
            Marshal.Copy(bytes, 0, structPtr, size);
            //将内存空间转换为目标结构体
            object obj = Marshal.PtrToStructure(structPtr, type);
            //释放内存空间
            Marshal.FreeHGlobal(structPtr);

            return obj;
        }
    }
}
