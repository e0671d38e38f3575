using System;
using System.Collections.Generic;
using PetaPoco.Business;

namespace Sony.Norraro.ApiConsumer
{
    public class ApiConsumerManager
    {
        /// <summary>
        /// Add new Api Consumer
        /// </summary>
        /// <param name="apiConsumer">ApiConsumer</param>
        /// <returns>ApiConsumer with Id</returns>
        public ApiConsumer AddApiConsumer(ApiConsumer apiConsumer)
        {
            Int32 newId = PetaPocoRepository.Instance.Insert(apiConsumer);
            apiConsumer.Id = newId;
            return apiConsumer;
        }

        /// <summary>
        /// Returns collection of every Api Consumers
        /// </summary>
        /// <returns>List of ApiConsumer</returns>
        public List<ApiConsumer> GetApiConsumers()
        {
            return PetaPocoRepository.ReadOnlyInstance.Fetch<ApiConsumer>();
        }

        /// <summary>
        /// Delete an Api Consumer
        /// </summary>
        /// <param name="apiConsumer">An instance of ApiConsumer</param>
        public void DeleteApiConsumer(ApiConsumer apiConsumer)
        {
            PetaPocoRepository.Instance.Delete<ApiConsumer>((object)apiConsumer.Id);
        }

        /// <summary>
        /// This will update an existing ApiConsumer
        /// </summary>
        /// <param name="apiConsumer">An Instance of ApiConsumer</param>
        public void UpdateApiConsumer(ApiConsumer apiConsumer)
        {
            PetaPocoRepository.Instance.Update(apiConsumer);
        }

        /// <summary>
        /// Return an instance of ApiConsumer
        /// </summary>
        /// <param name="id">Id to find</param>
        /// <returns>ApiConsumer</returns>
        public ApiConsumer GetApiConsumer(int id)
        {
            return PetaPocoRepository.ReadOnlyInstance.SingleOrDefault<ApiConsumer>((object)id);
        }
    }
}
