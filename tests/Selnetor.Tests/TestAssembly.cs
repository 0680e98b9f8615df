using Xunit;

// 被测的服务都是进程内单例，并共用 Storage 下的同一份配置，测试依次运行
[assembly: CollectionBehavior(DisableTestParallelization = true)]
