/*
 * Base for view models on the toolkit's ObservableObject. IsLoading and ErrorMessage go through
 * SetProperty, which raises PropertyChanged only when the value actually changes. Derived classes
 * set or reset the message through the virtual ShowError and ClearError. Cleanup is an empty hook
 * that owners call when the view closes.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Selnetor.WPF.ViewModels
{
    /// <summary>
    /// 视图模型基类：属性通知、加载状态与错误信息
    /// </summary>
    public abstract class ViewModelBase : ObservableObject
    {
        private bool _isLoading;
        /// <summary>
        /// Starts as the empty string, not null, and ClearError restores that value, so empty means
        /// there is no error.
        /// </summary>
        private string _errorMessage = string.Empty;

        /// <summary>
        /// 是否正在加载
        /// </summary>
        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        /// <summary>
        /// 错误信息
        /// </summary>
        public string ErrorMessage
        {
            get => _errorMessage;
            set => SetProperty(ref _errorMessage, value);
        }

        /// <summary>
        /// 显示错误信息
        /// </summary>
        protected virtual void ShowError(string message)
        {
            ErrorMessage = message;
        }

        /// <summary>
        /// 清除错误信息
        /// </summary>
        protected virtual void ClearError()
        {
            ErrorMessage = string.Empty;
        }

        /// <summary>
        /// 释放视图模型持有的资源
        /// </summary>
        public virtual void Cleanup()
        {
        }
    }
}
